using System.Collections.Immutable;
using System.Collections.ObjectModel;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.UI.Core;

namespace TimeLapseController.UI;

/// <summary>
/// The item names of a user settings list (e.g. the stage positions), each with a check box, to choose
/// some of them. Checked names stay checked when the list changes; names that leave the list are dropped.
/// </summary>
public class NameSelectionViewModel : BaseViewModel
{
    private readonly IUserSettingsList<UserSettingsItem> _list;
    private readonly Action _changed;
    private int _listVersion = -1;

    /// <param name="changed">Called when the user checks or unchecks a name.</param>
    public NameSelectionViewModel(IUserSettingsList<UserSettingsItem> list, Action changed)
    {
        _list = list;
        _changed = changed;
        Update();
    }

    public ObservableCollection<NameSelectionItem> Items { get; } = new();

    public IImmutableList<string> SelectedNames => Items.Where(i => i.IsSelected).Select(i => i.Name).ToImmutableList();

    /// <summary>
    /// Follows the names of the list when it changed.
    /// </summary>
    public void Update()
    {
        if (_list.ModifiedVersion == _listVersion)
            return;

        _listVersion = _list.ModifiedVersion;
        var selectedNames = SelectedNames;
        Items.Clear();
        foreach (var name in _list.Names)
            Items.Add(new NameSelectionItem(name, selectedNames.Contains(name), _changed));
    }

    /// <summary>
    /// Checks exactly the given names (none for null).
    /// </summary>
    public void Select(IEnumerable<string>? names)
    {
        var selectedNames = names?.ToHashSet() ?? [];
        foreach (var item in Items)
            item.SetSelected(selectedNames.Contains(item.Name));
    }
}

/// <summary>
/// One name with its check box.
/// </summary>
public class NameSelectionItem : BaseViewModel
{
    private readonly Action _changed;
    private bool _isSelected;

    public NameSelectionItem(string name, bool isSelected, Action changed)
    {
        Name = name;
        _isSelected = isSelected;
        _changed = changed;
    }

    public string Name { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
                return;

            SetSelected(value);
            _changed();
        }
    }

    internal void SetSelected(bool isSelected)
    {
        SetProperty(nameof(IsSelected), ref _isSelected, isSelected);
    }
}
