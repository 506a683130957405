/*
 * Binds one settings profile model to editable copies of its fields and to child editors built per
 * device-settings entry and per channel, each registered under DeviceSettingsList or Channels with
 * its own error message. LoadModelToEdition copies model values into the edit fields and
 * SaveToModel writes them back, a null z-stack standing for a single plane and null positions for
 * all. The parent must set SettingsProfiles once after every profile exists; only then are names
 * checked for duplicates and the channels told their siblings. Changes to the stage's z-stack list
 * reload just ZStackEdit from the saved name.
 */
using System.Collections.Immutable;
using AcquisitionController;
using Camera;
using MicroscopeCommon.Models;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Components;
using MicroscopeCommon.Services.Devices;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.UserSettings;
using SoftwareCommon.Utilities;
using StageXYZ;
using TimeLapseController.Models.Settings;

namespace TimeLapseController.UI;

/// <summary>
/// Edits one settings profile: its name, whether it is acquired, its z-stack (or a single plane), its
/// positions (or all), its views and the devices set before it; holds the editors of its channels.
/// </summary>
public class SettingsProfileViewModel : BaseEditionViewModel<SettingsProfile>
{
    /// <summary>
    /// Supplies the stage, camera and acquisition components the editors use, and the selection
    /// context that receives the selected channel index.
    /// </summary>
    private readonly Services.TimeLapseController.TimeLapseController _timeLapseController;
    /// <summary>
    /// Null until the parent assigns the list of all profiles; until then ValidateNameEdit checks
    /// no duplicates.
    /// </summary>
    private IImmutableList<SettingsProfileViewModel>? _settingsProfiles;
    private ChannelSettingsViewModel? _selectedChannel;

    private string _nameEdit = string.Empty;
    private bool _enabledEdit;
    private UserSettingsItemViewModel<UserSettingsItem>? _zStackEdit;
    private bool _isSinglePlaneEdit;
    private bool _positionsAllEdit;
    private ViewOptions _viewsEdit;

    public SettingsProfileViewModel(string header, SettingsProfile model, IImmutableList<IComponent> components,
        Services.TimeLapseController.TimeLapseController timeLapseController,
        IImmutableList<ChannelSettings> channelPresets, MicroscopeAppServices services)
        : base(model)
    {
        Header = header;
        _timeLapseController = timeLapseController;
        var stage = timeLapseController.StageXYZComponent.Device;

        var deviceSettingsList = ImmutableArray.CreateBuilder<DeviceSettingsViewModel>();
        foreach (var deviceSettings in model.DeviceSettings)
        {
            // The first component with the entry's name is used. A missing component throws, and
            // so do one that is not a device component, a device that is not settable, and one set
            // in any other mode. A profile naming such a device cannot be edited at all.
            var component = components.FirstOrDefault(x => x.Name == deviceSettings.Name) as IDeviceComponent;
            if (component?.Device is not ISettableDevice device || device.SetMode != SetMode.BeforeSettings)
                throw new ArgumentException($"Settings profile model contains device '{deviceSettings.Name}' which is not settable before settings.", nameof(model));

            var deviceSettingsViewModel = new DeviceSettingsViewModel(deviceSettings, device.Settings, services);
            // Each device editor counts toward DeviceSettingsList's validity, which
            // ValidateChildEditorsProperty ignores while the profile is not enabled.
            RegisterChildEditor(deviceSettingsViewModel, nameof(DeviceSettingsList), $"{deviceSettings.Label} is invalid.");
            deviceSettingsList.Add(deviceSettingsViewModel);
        }
        DeviceSettingsList = deviceSettingsList.ToImmutable();

        var channels = ImmutableArray.CreateBuilder<ChannelSettingsViewModel>();
        for (var i = 0; i < model.Channels.Count; i++)
        {
            // Headers count from one: the entry at index 0 is labelled "Channel 1".
            var channel = new ChannelSettingsViewModel($"Channel {i + 1}", model.Channels[i], components,
                timeLapseController.CameraComponent, timeLapseController.AcquisitionControllerComponent, channelPresets, services);
            RegisterChildEditor(channel, nameof(Channels), $"{channel.Header} is invalid.");
            channels.Add(channel);
        }
        Channels = channels.ToImmutable();
        // Going through the property, this writes 0, or -1 when the profile has no channels, into
        // the controller's selection context as soon as the profile is built.
        SelectedChannel = Channels.FirstOrDefault();

        ZStackSettingsList = new StandardUserSettingsObservableCollection(stage.ZStackSettings, services);
        // Adding, removing or renaming z-stack items all re-resolve ZStackEdit by name through
        // ZStackSettingsList_Changed.
        ZStackSettingsList.CollectionChanged += ZStackSettingsList_Changed;
        ZStackSettingsList.NamesChanged += ZStackSettingsList_Changed;
        Positions = new NameSelectionViewModel(stage.PositionSettings, OnDirty);

        // A camera with two views offers both; otherwise view 1 only.
        var views = new List<KeyValuePair<ViewOptions, string>> { new(ViewOptions.View1, "View 1") };
        // Any view count other than 2 leaves View 1 as the only choice.
        if (timeLapseController.CameraComponent.Device.DeviceSettings.Views == 2)
        {
            views.Add(new(ViewOptions.View2, "View 2"));
            views.Add(new(ViewOptions.View1And2, "Both views"));
        }
        ViewsList = views.ToImmutableList();

        // ValidateZStackEdit and ValidateViewsEdit read EnabledEdit, and ValidateZStackEdit also
        // reads IsSinglePlaneEdit, so a change to either flag can change their results; the lists
        // here name those related properties.
        RegisterProperty(nameof(EnabledEdit), dependsOnProperties: ImmutableList.Create(nameof(NameEdit), nameof(ZStackEdit), nameof(ViewsEdit)));
        RegisterProperty(nameof(NameEdit), ValidateNameEdit);
        RegisterProperty(nameof(IsSinglePlaneEdit), dependsOnProperties: ImmutableList.Create(nameof(ZStackEdit)));
        RegisterProperty(nameof(ZStackEdit), ValidateZStackEdit);
        RegisterProperty(nameof(ViewsEdit), ValidateViewsEdit);
    }

    public string Header { get; }

    public IImmutableList<ChannelSettingsViewModel> Channels { get; }

    /// <summary>
    /// The channel shown; mirrored into the controller's selection.
    /// </summary>
    public ChannelSettingsViewModel? SelectedChannel
    {
        get => _selectedChannel;
        set
        {
            // The controller's selection is written only on a real change; IndexOf gives -1 for a
            // channel not in Channels, the same value as for null.
            if (_selectedChannel == value)
                return;

            SetProperty(nameof(SelectedChannel), ref _selectedChannel, value);
            _timeLapseController.SelectionContext.SelectedChannel = value == null ? -1 : Channels.IndexOf(value);
        }
    }

    /// <summary>
    /// All profiles, set once by the parent when every profile exists; handed on to the channels, which
    /// learn their siblings here.
    /// </summary>
    public IImmutableList<SettingsProfileViewModel>? SettingsProfiles
    {
        get => _settingsProfiles;
        set
        {
            // A second assignment throws, even with the same list.
            if (_settingsProfiles != null)
                throw new Exception("Settings profiles can only be set once.");

            SetProperty(nameof(SettingsProfiles), ref _settingsProfiles, value);
            foreach (var channel in Channels)
            {
                // Channels are built before the full list exists, so they receive both the profile
                // list and their own sibling list only here.
                channel.SettingsProfiles = value!;
                channel.Channels = Channels;
            }
        }
    }

    public IImmutableList<DeviceSettingsViewModel> DeviceSettingsList { get; }

    public StandardUserSettingsObservableCollection ZStackSettingsList { get; }

    public NameSelectionViewModel Positions { get; }

    public IImmutableList<KeyValuePair<ViewOptions, string>> ViewsList { get; }

    public string NameEdit
    {
        get => _nameEdit;
        set
        {
            if (_nameEdit == value)
                return;

            SetEditionProperty(nameof(NameEdit), ref _nameEdit, value);
        }
    }

    public bool EnabledEdit
    {
        get => _enabledEdit;
        set
        {
            if (_enabledEdit == value)
                return;

            SetEditionProperty(nameof(EnabledEdit), ref _enabledEdit, value);
        }
    }

    public UserSettingsItemViewModel<UserSettingsItem>? ZStackEdit
    {
        get => _zStackEdit;
        set
        {
            if (_zStackEdit == value)
                return;

            SetEditionProperty(nameof(ZStackEdit), ref _zStackEdit, value);
        }
    }

    public bool IsSinglePlaneEdit
    {
        get => _isSinglePlaneEdit;
        set
        {
            if (_isSinglePlaneEdit == value)
                return;

            SetEditionProperty(nameof(IsSinglePlaneEdit), ref _isSinglePlaneEdit, value);
        }
    }

    public bool PositionsAllEdit
    {
        get => _positionsAllEdit;
        set
        {
            if (_positionsAllEdit == value)
                return;

            SetEditionProperty(nameof(PositionsAllEdit), ref _positionsAllEdit, value);
        }
    }

    public ViewOptions ViewsEdit
    {
        get => _viewsEdit;
        set
        {
            if (_viewsEdit == value)
                return;

            SetEditionProperty(nameof(ViewsEdit), ref _viewsEdit, value);
        }
    }

    public override void Update()
    {
        ZStackSettingsList.Update();
        Positions.Update();
        base.Update();
    }

    protected override void SaveToModel()
    {
        Model.Name = NameEdit;
        Model.Enabled = EnabledEdit;
        // A single plane saves no z-stack name, whatever ZStackEdit holds. With neither single
        // plane nor a selected item, the name is null too, which ValidateZStackEdit rejects only
        // for enabled profiles.
        Model.ZStack = IsSinglePlaneEdit ? null : ZStackEdit?.Name;
        // Choosing all positions saves null in place of the selected names, though the selection
        // itself stays in Positions.
        Model.Positions = PositionsAllEdit ? null : Positions.SelectedNames;
        Model.Views = ViewsEdit;
        base.SaveToModel();
    }

    protected override void LoadModelToEdition()
    {
        NameEdit = Model.Name;
        EnabledEdit = Model.Enabled;
        // A model without a z-stack loads as a single plane, the inverse of SaveToModel, so a
        // profile saved as single plane reloads the same way.
        IsSinglePlaneEdit = Model.ZStack == null;
        ZStackEdit = ZStackSettingsList.GetItem(Model.ZStack);
        PositionsAllEdit = Model.PositionsAll;
        Positions.Select(Model.Positions);
        ViewsEdit = Model.Views;
        base.LoadModelToEdition();
    }

    #region Validation

    private string? ValidateNameEdit()
    {
        // Rules are checked in order and only the first failing one is reported, so an empty name
        // gives just the "must be defined" message.
        if (string.IsNullOrEmpty(NameEdit))
            return "Name must be defined.";
        if (!Validation.IsValidFileName(NameEdit))
            return "Name cannot contain characters not allowed in file names.";
        if (NameEdit.Contains('_'))
            return "Name cannot contain '_' character.";
        // Names are compared with the other profiles' unsaved edits by exact, case-sensitive
        // match. "GFP" and "gfp" may coexist, while two profiles both edited to "GFP" each report
        // the error.
        if (SettingsProfiles != null && SettingsProfiles.Any(p => p != this && p.NameEdit == NameEdit))
            return $"Settings profile '{NameEdit}' already exists.";
        return null;
    }

    private string? ValidateZStackEdit()
    {
        // A disabled profile, or one acquiring a single plane, needs no z-stack.
        if (EnabledEdit && !IsSinglePlaneEdit && ZStackEdit == null)
            return "Z-Stack must be defined.";
        return null;
    }

    private string? ValidateViewsEdit()
    {
        // ViewOptions.None is accepted for a profile that is not acquired.
        if (EnabledEdit && ViewsEdit == ViewOptions.None)
            return "Views must be defined.";
        return null;
    }

    /// <summary>
    /// The devices of a profile that is not acquired need no settings.
    /// </summary>
    protected override string? ValidateChildEditorsProperty(string propertyName)
    {
        // Only the device editors are skipped; channel editors are still validated through the
        // base.
        if (!EnabledEdit && propertyName == nameof(DeviceSettingsList))
            return null;
        return base.ValidateChildEditorsProperty(propertyName);
    }

    #endregion

    private void ZStackSettingsList_Changed(object? sender, EventArgs e)
    {
        // Reloads only ZStackEdit from the model's saved name and leaves the other edits as they
        // are, so the selection follows the changed list.
        TryPartialLoadModelToEdition(() => ZStackEdit = ZStackSettingsList.GetItem(Model.ZStack));
    }
}
