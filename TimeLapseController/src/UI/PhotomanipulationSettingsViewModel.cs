/*
 * Edits a PhotomanipulationSettings model through private edit fields: LoadModelToEdition copies
 * the model into them, SaveToModel converts them back, and each setter goes through
 * SetEditionProperty. The chosen positions are held by a NameSelectionViewModel whose check box
 * changes call OnDirty. Update refreshes the illumination lists and positions before base.Update.
 * The constructor registers validators for the illumination, filter, external intensity and time
 * point fields, and links IlluminationInternalEdit to the two properties whose validators read it.
 */
using System.Collections.Immutable;
using System.Globalization;
using MicroscopeCommon.Services;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.UserSettings;
using SoftwareCommon.Utilities;
using TimeLapseController.Models.Settings;
using TimeLapseController.Utilities;

namespace TimeLapseController.UI;

/// <summary>
/// Edits the photomanipulation of the acquisition: the internal laser with an illumination setting or the
/// external laser with an intensity, the illumination filter, and the positions and time points after
/// whose acquisition it runs (all, some, or every Nth time point).
/// </summary>
public class PhotomanipulationSettingsViewModel : BaseEditionViewModel<PhotomanipulationSettings>
{
    private bool _illuminationInternalEdit;
    private UserSettingsItemViewModel<UserSettingsItem>? _illuminationEdit;
    private UserSettingsItemViewModel<UserSettingsItem>? _illuminationFilterEdit;
    private string _illuminationIntensityExternalEdit = string.Empty;
    private bool _positionsAllEdit;
    private bool _timePointsAllEdit;
    private string _timePointsEdit = string.Empty;
    /// <summary>
    /// Starts at the label for 0, the same label LoadModelToEdition sets when AcquireNthTimePoint
    /// is null.
    /// </summary>
    private string _acquireNthTimePointEdit = NthTimePointUtils.NthTimePointToLabel(0);

    public PhotomanipulationSettingsViewModel(PhotomanipulationSettings model,
        Services.TimeLapseController.TimeLapseController timeLapseController, MicroscopeAppServices services)
        : base(model)
    {
        // The comparison with true turns a missing component into false instead of null.
        HasPhotomanipulation = timeLapseController.PhotomanipulationComponent != null;
        HasExternalLaser = timeLapseController.PhotomanipulationComponent?.HasExternalLaser == true;

        IlluminationSettingsList = new StandardUserSettingsObservableCollection(
            timeLapseController.AcquisitionControllerComponent.Device.IlluminationSettings, services);
        // When the illumination list changes, the selected item is looked up again by the name
        // stored in the model, so the edit follows a replaced or renamed entry.
        IlluminationSettingsList.CollectionChanged += (_, _) => TryPartialLoadModelToEdition(
            () => IlluminationEdit = IlluminationSettingsList.GetItem(Model.Illumination));
        IlluminationSettingsList.NamesChanged += (_, _) => TryPartialLoadModelToEdition(
            () => IlluminationEdit = IlluminationSettingsList.GetItem(Model.Illumination));

        var filterWheel = timeLapseController.IlluminationFilterWheelDevice;
        // Without a filter wheel the filter list stays null, which makes
        // HasIlluminationFilterWheel false and lets ValidateIlluminationFilterEdit accept a null
        // filter.
        if (filterWheel != null)
        {
            IlluminationFilterSettingsList = new StandardUserSettingsObservableCollection(filterWheel.Settings, services);
            IlluminationFilterSettingsList.CollectionChanged += (_, _) => TryPartialLoadModelToEdition(
                () => IlluminationFilterEdit = IlluminationFilterSettingsList.GetItem(Model.IlluminationFilter));
        }

        // OnDirty is the callback, so checking or unchecking a position marks the edition as
        // changed.
        Positions = new NameSelectionViewModel(timeLapseController.StageXYZComponent.Device.PositionSettings, OnDirty);

        RegisterProperty(nameof(IlluminationInternalEdit), dependsOnProperties: ImmutableList.Create(nameof(IlluminationEdit), nameof(IlluminationIntensityExternalEdit)));
        RegisterProperty(nameof(IlluminationEdit), ValidateIlluminationEdit);
        RegisterProperty(nameof(IlluminationFilterEdit), ValidateIlluminationFilterEdit);
        RegisterProperty(nameof(IlluminationIntensityExternalEdit), ValidateIlluminationIntensityExternalEdit);
        RegisterProperty(nameof(TimePointsEdit), ValidateTimePointsEdit);
    }

    /// <summary>
    /// The tab is shown only when a photomanipulation component exists.
    /// </summary>
    public bool HasPhotomanipulation { get; }

    public bool HasExternalLaser { get; }

    public bool HasIlluminationFilterWheel => IlluminationFilterSettingsList != null;

    public StandardUserSettingsObservableCollection IlluminationSettingsList { get; }

    public StandardUserSettingsObservableCollection? IlluminationFilterSettingsList { get; }

    public NameSelectionViewModel Positions { get; }

    public IImmutableList<string> NthTimePointLabels => NthTimePointUtils.Labels;

    public bool IlluminationInternalEdit
    {
        get => _illuminationInternalEdit;
        set
        {
            if (_illuminationInternalEdit == value)
                return;

            // IlluminationExternalEdit has no field of its own, so its change is raised here for
            // the second radio button to refresh.
            SetEditionProperty(nameof(IlluminationInternalEdit), ref _illuminationInternalEdit, value);
            OnPropertyChanged(nameof(IlluminationExternalEdit));
        }
    }

    /// <summary>
    /// The other radio button of IlluminationInternalEdit.
    /// </summary>
    public bool IlluminationExternalEdit
    {
        get => !IlluminationInternalEdit;
        // Setting the external button to true sets the internal flag to false; setting it to false
        // selects internal.
        set => IlluminationInternalEdit = !value;
    }

    public UserSettingsItemViewModel<UserSettingsItem>? IlluminationEdit
    {
        get => _illuminationEdit;
        set
        {
            if (_illuminationEdit == value)
                return;

            SetEditionProperty(nameof(IlluminationEdit), ref _illuminationEdit, value);
        }
    }

    public UserSettingsItemViewModel<UserSettingsItem>? IlluminationFilterEdit
    {
        get => _illuminationFilterEdit;
        set
        {
            if (_illuminationFilterEdit == value)
                return;

            SetEditionProperty(nameof(IlluminationFilterEdit), ref _illuminationFilterEdit, value);
        }
    }

    public string IlluminationIntensityExternalEdit
    {
        get => _illuminationIntensityExternalEdit;
        set
        {
            if (_illuminationIntensityExternalEdit == value)
                return;

            SetEditionProperty(nameof(IlluminationIntensityExternalEdit), ref _illuminationIntensityExternalEdit, value);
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

    public bool TimePointsAllEdit
    {
        get => _timePointsAllEdit;
        set
        {
            if (_timePointsAllEdit == value)
                return;

            SetEditionProperty(nameof(TimePointsAllEdit), ref _timePointsAllEdit, value);
        }
    }

    /// <summary>
    /// The chosen time points, separated by commas, e.g. "2, 5".
    /// </summary>
    public string TimePointsEdit
    {
        get => _timePointsEdit;
        set
        {
            if (_timePointsEdit == value)
                return;

            SetEditionProperty(nameof(TimePointsEdit), ref _timePointsEdit, value);
        }
    }

    /// <summary>
    /// Also every Nth time point; "Never" for none.
    /// </summary>
    public string AcquireNthTimePointEdit
    {
        get => _acquireNthTimePointEdit;
        set
        {
            if (_acquireNthTimePointEdit == value)
                return;

            SetEditionProperty(nameof(AcquireNthTimePointEdit), ref _acquireNthTimePointEdit, value);
        }
    }

    /// <summary>
    /// The lists and positions are refreshed first, so their items match the current settings when
    /// base.Update runs.
    /// </summary>
    public override void Update()
    {
        IlluminationSettingsList.Update();
        IlluminationFilterSettingsList?.Update();
        Positions.Update();
        base.Update();
    }

    protected override void SaveToModel()
    {
        Model.IlluminationInternal = IlluminationInternalEdit;
        Model.Illumination = IlluminationEdit?.Name;
        Model.IlluminationFilter = IlluminationFilterEdit?.Name;
        // The text is parsed even when the internal laser is chosen, since the model keeps both
        // values.
        Model.IlluminationIntensityExternal = IlluminationIntensityExternalEdit.ParseDouble();
        // Null stands for all positions; otherwise the checked names are stored, possibly an empty
        // list.
        Model.Positions = PositionsAllEdit ? null : Positions.SelectedNames;
        var nthTimePoint = NthTimePointUtils.NthTimePointToInt(AcquireNthTimePointEdit);
        // Example: TimePointsAllEdit false, TimePointsEdit "2, 5" and the label for 3 give
        // TimePoints [2, 5] and AcquireNthTimePoint 3. With TimePointsAllEdit true both become
        // null.
        Model.TimePoints = TimePointsAllEdit ? null : ParseTimePoints(TimePointsEdit);
        // A zero from the label ("Never") is stored as null, so the model never holds 0 here.
        Model.AcquireNthTimePoint = TimePointsAllEdit || nthTimePoint == 0 ? null : nthTimePoint;
        base.SaveToModel();
    }

    protected override void LoadModelToEdition()
    {
        IlluminationInternalEdit = Model.IlluminationInternal;
        IlluminationEdit = IlluminationSettingsList.GetItem(Model.Illumination);
        IlluminationFilterEdit = IlluminationFilterSettingsList?.GetItem(Model.IlluminationFilter);
        // The invariant culture writes the number with a dot, whatever the user's culture.
        IlluminationIntensityExternalEdit = Model.IlluminationIntensityExternal.ToString(CultureInfo.InvariantCulture);
        PositionsAllEdit = Model.PositionsAll;
        // Select checks exactly the stored names and unchecks all when the list is null,
        // independently of PositionsAllEdit.
        Positions.Select(Model.Positions);
        TimePointsAllEdit = Model.TimePointsAll;
        // A null list shows as an empty string, which ParseTimePoints turns back into an empty
        // list.
        TimePointsEdit = string.Join(", ", Model.TimePoints ?? ImmutableList<int>.Empty);
        AcquireNthTimePointEdit = NthTimePointUtils.NthTimePointToLabel(Model.AcquireNthTimePoint ?? 0);
        base.LoadModelToEdition();
    }

    private static IImmutableList<int> ParseTimePoints(string text)
    {
        // Entries are trimmed and dropped when empty, so "2,, 5 ," gives [2, 5]; int.Parse throws
        // FormatException or OverflowException on any entry that is not an integer.
        return text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                   .Select(t => int.Parse(t, CultureInfo.InvariantCulture))
                   .ToImmutableList();
    }

    #region Validation

    private string? ValidateIlluminationEdit()
    {
        // An illumination setting is required only for the internal laser.
        return IlluminationInternalEdit && IlluminationEdit == null ? "Illumination must be defined." : null;
    }

    private string? ValidateIlluminationFilterEdit()
    {
        // A filter is required only when a filter wheel exists.
        return HasIlluminationFilterWheel && IlluminationFilterEdit == null ? "Illumination filter must be defined." : null;
    }

    private string? ValidateIlluminationIntensityExternalEdit()
    {
        // The external intensity is checked only when the external laser is chosen.
        return IlluminationInternalEdit ? null : IlluminationIntensityExternalEdit.Validate("%", 1, 1, 100);
    }

    private string? ValidateTimePointsEdit()
    {
        foreach (var timePoint in TimePointsEdit.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // NumberStyles.None rejects signs, so "-1" and "+3" fail, and the value check rejects
            // "0"; for "2, x" the message names 'x'. Text with no entries is valid.
            if (!int.TryParse(timePoint, NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value < 1)
                return $"'{timePoint}' is not a time point.";
        }

        return null;
    }

    #endregion
}
