/*
 * Edits acquisition user settings as text fields: an interval split into minutes and seconds, a
 * repetition count and an experiment name, together with child editors for devices and settings
 * profiles. LoadModelToEdition splits the stored interval into the two edit strings, and
 * SaveToModel parses them back and recombines them. The constructor checks every device listed in
 * the model against the loaded components, registers each device and profile view model as a child
 * editor, and registers one validator per field. The selected profile is mirrored into the
 * controller's SelectionContext as indices.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Components;
using MicroscopeCommon.Services.Devices;
using SoftwareCommon.UI.Core;
using SoftwareCommon.Utilities;
using TimeLapseController.Models.Settings;
using TimeLapseController.Services.TimeLapseController;

namespace TimeLapseController.UI;

public class AcquisitionSettingsViewModel : BaseEditionViewModel<AcquisitionUserSettings>
{
    #region Private fields

    private readonly MicroscopeAppServices _services;

    private readonly TimeLapseController.Services.TimeLapseController.TimeLapseController
        _timeLapseController;

    // UI element holders (need to be user display values because of validation).

    private string _timeIntervalMinEdit = default!;
    private string _timeIntervalSecEdit = default!;

    // Repetitions value is changed using step up/down button, 
    // so number displayed in the text box must be always valid.
    // Thus _repetitionsEditValue stores always parsed _repetitionsEdit.
    private string _repetitionsEdit = default!;
    private int _repetitionsEditValue;

    private string _experimentNameEdit = default!;
    /// <summary>
    /// Set in OnModelPermissionChanged to the inverse of the model's frozen flag for
    /// ExperimentName; SaveToModel writes the name only while this is true.
    /// </summary>
    private bool _canEditExperimentName;

    private SettingsProfileViewModel _selectedSettingsProfile = default!;

    #endregion

    /// <summary>
    /// Uses Parse rather than TryParse, so it relies on the registered validators having passed.
    /// For example, "2" minutes and "30.5" seconds store 2 * 60 + 30.5 = 150.5 seconds. Repetitions
    /// come from the cached parsed value, not from the text.
    /// </summary>
    protected override void SaveToModel()
    {
        var minutes = int.Parse(TimeIntervalMinEdit);
        var seconds = double.Parse(TimeIntervalSecEdit);
        Model.TimeInterval = minutes * 60 + seconds;
        Model.Repetitions = RepetitionsEditValue;
        if (CanEditExperimentName)
            Model.ExperimentName = ExperimentNameEdit;

        base.SaveToModel();
    }

    protected override void LoadModelToEdition()
    {
        // Example: a TimeInterval of 150.5 gives Truncate(2.508) = 2 minutes and 150.5 % 60 = 30.5
        // seconds. The "0.#" format shows at most one decimal, so 30 is shown as "30" and 30.27 as
        // "30.3".
        var minutes = (int)Math.Truncate(Model.TimeInterval / 60.0);
        var seconds = Model.TimeInterval % 60.0;
        TimeIntervalMinEdit = minutes.ToString();
        TimeIntervalSecEdit = $"{seconds:0.#}";
        // Going through the RepetitionsEdit setter also refreshes the cached integer whenever the
        // text validates.
        RepetitionsEdit = Model.Repetitions.ToString();
        ExperimentNameEdit = Model.ExperimentName;

        base.LoadModelToEdition();
    }

    #region Properties

    public string TimeIntervalMinEdit
    {
        get => _timeIntervalMinEdit;
        set
        {
            if (_timeIntervalMinEdit == value)
                return;

            SetEditionProperty(nameof(TimeIntervalMinEdit), ref _timeIntervalMinEdit, value);
        }
    }

    public string TimeIntervalSecEdit
    {
        get => _timeIntervalSecEdit;
        set
        {
            if (_timeIntervalSecEdit == value)
                return;

            SetEditionProperty(nameof(TimeIntervalSecEdit), ref _timeIntervalSecEdit, value);
        }
    }

    public int RepetitionsEditValue
    {
        get => _repetitionsEditValue;
        private set
        {
            if (_repetitionsEditValue == value)
                return;

            // Uses SetProperty rather than SetEditionProperty, and no validator is registered for
            // this derived value.
            SetProperty(nameof(RepetitionsEditValue), ref _repetitionsEditValue, value);
        }
    }

    public string RepetitionsEdit
    {
        get => _repetitionsEdit;
        set
        {
            if (_repetitionsEdit == value)
                return;

            SetEditionProperty(nameof(RepetitionsEdit), ref _repetitionsEdit, value);
            // Parses only when the new text passes validation (1 to 9999), so the cached count
            // keeps the last valid number while invalid text is displayed. For example, typing
            // "abc" after "5" leaves 5. The backing field is written directly, not through the
            // RepetitionsEditValue setter.
            if (ValidateRepetitionsEdit() == null)
                _repetitionsEditValue = int.Parse(value);
        }
    }

    public string ExperimentNameEdit
    {
        get => _experimentNameEdit;
        set
        {
            if (_experimentNameEdit == value)
                return;

            SetEditionProperty(nameof(ExperimentNameEdit), ref _experimentNameEdit, value);
        }
    }

    public ObservableCollection<DeviceSettingsViewModel> DeviceSettingsList { get; }

    public IImmutableList<SettingsProfileViewModel> SettingsProfiles { get; }

    public SettingsProfileViewModel SelectedSettingsProfile
    {
        get => _selectedSettingsProfile;
        set
        {
            if (_selectedSettingsProfile == value)
                return;

            SetProperty(nameof(SelectedSettingsProfile), ref _selectedSettingsProfile, value);

            // The controller tracks the selection by position. IndexOf yields -1 for a null or
            // unknown profile, and the channel index is the profile's SelectedChannel within its
            // Channels, or -1 when no profile is selected.
            _timeLapseController.SelectionContext.SelectedSettingsProfile = 
                SettingsProfiles.IndexOf(value);
            _timeLapseController.SelectionContext.SelectedChannel = value != null
                ? value.Channels.IndexOf(value.SelectedChannel)
                : -1;
        }
    }

    public bool CanEditExperimentName
    {
        get => _canEditExperimentName;
        set
        {
            if (_canEditExperimentName == value)
                return;

            SetProperty(nameof(CanEditExperimentName), ref _canEditExperimentName, value);
        }
    }

    #endregion // Properties
    #region Construction and destruction

    /// <summary>
    /// Throws ArgumentException when a device named in the model has no component with that Name,
    /// or when its device is not an ISettableDevice whose SetMode is BeforePosition. The first
    /// component with a matching name is used.
    /// </summary>
    public AcquisitionSettingsViewModel(AcquisitionUserSettings model, IImmutableList<IComponent> components, 
        TimeLapseController.Services.TimeLapseController.TimeLapseController timeLapseController, MicroscopeAppServices services)
        : base(model)
    {
        _services = services;
        _timeLapseController = timeLapseController;

        DeviceSettingsList = new ObservableCollection<DeviceSettingsViewModel>();
        foreach (var deviceSettings in model.DeviceSettings)
        {
            // Check if device exists.
            var component = components.FirstOrDefault(x => x.Name == deviceSettings.Name) as IDeviceComponent;
            if (component == null)
                throw new ArgumentException("TimeLapseController model contains device which does not exist.", nameof(model));
            // Check device input.
            if (component.Device is not ISettableDevice device || device.SetMode != SetMode.BeforePosition)
            {
                throw new ArgumentException(
                    $"Settings model contains device '{deviceSettings.Name}' which is not settable before position.",
                    nameof(model));
            }

            // Add viewmodel for children to list.
            var deviceSettingsViewModel = new DeviceSettingsViewModel(deviceSettings, device.Settings, services);
            // The child's error message uses the device's Label, not its Name.
            RegisterChildEditor(deviceSettingsViewModel, nameof(DeviceSettingsList), $"{deviceSettings.Label} is invalid.");
            DeviceSettingsList.Add(deviceSettingsViewModel);
        }
        var settingsProfiles = ImmutableArray.CreateBuilder<SettingsProfileViewModel>();
        for (var i = 0; i < model.SettingsProfiles.Count; i++)
        {
            var settingsProfile = model.SettingsProfiles[i];
            // Headers count from 1, so index 0 becomes "Settings 1". Every profile receives the
            // model's shared ChannelPresets.
            var settingsProfileVm = new SettingsProfileViewModel($"Settings {i + 1}", settingsProfile, components, 
                timeLapseController, model.ChannelPresets, services);
            RegisterChildEditor(settingsProfileVm, nameof(SettingsProfiles), $"{settingsProfileVm.Header} is invalid.");
            settingsProfiles.Add(settingsProfileVm);
        }

        SettingsProfiles = settingsProfiles.ToImmutable();
        // Going through the setter pushes index 0 into the SelectionContext, or -1 when the model
        // has no profiles.
        SelectedSettingsProfile = SettingsProfiles.FirstOrDefault();
        // Post-setting parent, this cannot be done above, because all view models have to be ready.
        foreach (var settingsProfile in SettingsProfiles)
            settingsProfile.SettingsProfiles = SettingsProfiles;

        // The minutes and seconds validators name each other as dependents, so editing either
        // field revalidates both. This is needed because each one checks the combined minimum of
        // 0.1 s.
        RegisterProperty(nameof(TimeIntervalMinEdit), ValidateTimeIntervalMinEdit, 
            ImmutableList.Create(nameof(TimeIntervalSecEdit)));
        RegisterProperty(nameof(TimeIntervalSecEdit), ValidateTimeIntervalSecEdit, 
            ImmutableList.Create(nameof(TimeIntervalMinEdit)));
        RegisterProperty(nameof(RepetitionsEdit), ValidateRepetitionsEdit);
        RegisterProperty(nameof(ExperimentNameEdit), ValidateExperimentNameEdit);
    }

    #endregion
    #region Validation

    private string? ValidateTimeIntervalMinEdit()
    {
        // Minutes are bounded to 0 to 600. The seconds text is parsed here too, so an invalid
        // seconds field also puts an error on the minutes field. Examples: 0 min and 0.05 s is
        // rejected, 0 min and 0.1 s passes, 1 min and 0 s passes.
        var error = Number.Validate(TimeIntervalMinEdit, "min", 0, minValue: 00.0, maxValue: 600);
        if (error != null)
            return error;
        if (!double.TryParse(TimeIntervalSecEdit, out var timeIntervalSec))
            return "Value cannot be validated, interval in seconds is not valid.";
        if (!int.TryParse(TimeIntervalMinEdit, out var timeIntervalMin))
            return "Value cannot be validated, interval in minutes is not valid.";
        if (timeIntervalMin <= 0 && timeIntervalSec < 0.1)
            return "Interval cannot be shorter than 0.1s.";
        return null;
    }

    private string? ValidateTimeIntervalSecEdit()
    {
        // Mirrors the minutes validator, with the parse order swapped, so both fields report the
        // same combined-interval error.
        var error = Number.Validate(TimeIntervalSecEdit, "s", 1, 0.0, 60);
        if (error != null)
            return error;
        if (!int.TryParse(TimeIntervalMinEdit, out var timeIntervalMin))
            return "Value cannot be validated, interval in minutes is not valid.";
        if (!double.TryParse(TimeIntervalSecEdit, out var timeIntervalSec))
            return "Value cannot be validated, interval in seconds is not valid.";
        if (timeIntervalMin <= 0 && timeIntervalSec < 0.1)
            return "Interval cannot be shorter than 0.1s.";
        return null;
    }

    private string? ValidateRepetitionsEdit()
    {
        // Any count from 1 to 9999 is accepted; the cached value in RepetitionsEditValue is
        // updated only when this returns null.
        var error = Number.Validate(RepetitionsEdit, "", 0, minValue: 1, maxValue: 9999);
        if (error != null)
            return error;

        return null;
    }

    private string? ValidateExperimentNameEdit()
    {
        // The checks run in order and report the first failure: not blank, then valid as a file
        // name, then free of '_'.
        if (string.IsNullOrWhiteSpace(ExperimentNameEdit))
            return "Experiment name cannot be empty.";
        if (!Validation.IsValidFileName(ExperimentNameEdit))
            return "Experiment name cannot contain characters not allowed in file names.";
        if (ExperimentNameEdit.Contains("_"))
            return "Experiment name cannot contain '_' character.";

        return null;
    }

    protected override void OnModelPermissionChanged()
    {
        // Recomputed whenever the model's permissions change, so freezing ExperimentName also
        // stops SaveToModel from writing the edited name.
        CanEditExperimentName = !Model.IsPropertyFrozen(nameof(Model.ExperimentName));

        base.OnModelPermissionChanged();
    }

    #endregion  // Validation
}
