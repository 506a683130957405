/*
 * Edits one channel's settings model through edit properties that are filled from the model on
 * load and written back to it on save. The constructor builds a child DeviceSettingsViewModel for
 * each device listed in the model and rejects any device that cannot be found or is not set before
 * the stack. It also subscribes to the illumination and exposure lists so that the selections are
 * looked up again by name when those lists change. Channels is assigned once after construction
 * and links the sibling channel view models, so AcquiredWithPrevious can be recomputed across the
 * set whenever a channel's enabled state or a device selection changes. Validation of the name,
 * illumination, exposure and child editors is skipped while the channel is disabled.
 */
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Components;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.UserSettings;
using SoftwareCommon.Utilities;
using ImageIO.Models;
using System;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using AcquisitionController;
using Camera;
using TimeLapseController.Models.Settings;
using MicroscopeCommon.Services.Devices;
using TimeLapseController.Utilities;

namespace TimeLapseController.UI
{
    public class ChannelSettingsViewModel : BaseEditionViewModel<Models.Settings.ChannelSettings>
    {
        private readonly MicroscopeAppServices _services;
        /// <summary>
        /// Starts as null and can be assigned once through SettingsProfiles.
        /// </summary>
        private IImmutableList<SettingsProfileViewModel> _settingsProfiles;
        /// <summary>
        /// Stays null until Channels is assigned; until then UpdateAcquiredWithPrevious returns
        /// without doing anything.
        /// </summary>
        private IImmutableList<ChannelSettingsViewModel>? _channels;
        
        private bool _acquiredWithPrevious;

        /// <summary>
        /// Edit copies of the model's values, filled by LoadChannelSettings and read back by
        /// SaveToModel.
        /// </summary>
        private string _nameEdit;
        private bool _enabledEdit;
        private string _acquireNthTimePointEdit;
        private ImageColor _colorEdit;
        private SoftwareCommon.UI.UserSettings.UserSettingsItemViewModel<SoftwareCommon.Models.Settings.UserSettings.UserSettingsItem>? _illuminationEdit;
        private SoftwareCommon.UI.UserSettings.UserSettingsItemViewModel<SoftwareCommon.Models.Settings.UserSettings.UserSettingsItem>? _exposureEdit;
        private bool _cameraOneEdit;

        /// <summary>
        /// Set from the model's frozen-property state in OnModelPermissionChanged; SaveToModel
        /// skips the matching model property when its flag is false.
        /// </summary>
        private bool _canEditEnabled;
        private bool _canEditName;
        private bool _canEditColor;

        public ChannelSettingsViewModel(string header,
                                        Models.Settings.ChannelSettings model,
                                        
                                        IImmutableList<MicroscopeCommon.Services.Components.IComponent> components, CameraComponent cameraComponent,
                                        AcquisitionControllerComponent acquisitionControllerComponent,
                                        IImmutableList<Models.Settings.ChannelSettings> channelPresets,

                                        MicroscopeAppServices services) : base(model)
        {
            Header = header;
            ChannelPresets = channelPresets;
            
            _services = services;

            var deviceSettingsListBuilder = ImmutableArray.CreateBuilder<DeviceSettingsViewModel>();
            foreach (var deviceSettings in Model.DeviceSettings)
            {
                // FirstOrDefault returns null when no component has this name, and the as cast
                // returns null when the component is not an IDeviceComponent; the next check
                // rejects both cases.
                var deviceComponent = components.FirstOrDefault(x => x.Name == deviceSettings.Name) as IDeviceComponent;
                if (deviceComponent == null)
                {
                    throw new ArgumentException("Channel model contains device which does not exist.", nameof(model));
                }
                var deviceModel = deviceComponent.Device as ISettableDevice;
                // A device whose object is not an ISettableDevice, or whose SetMode is anything
                // other than BeforeStack, makes the whole constructor throw.
                if (deviceModel == null || deviceModel.SetMode != SetMode.BeforeStack)
                {
                    throw new ArgumentException($"Channel model contains device '{deviceSettings.Name}' which is not settable before stack.", nameof(model));
                }
                var settingsEditor = new DeviceSettingsViewModel(deviceSettings, deviceModel.Settings, services);
                // Any property change on a child reruns UpdateAcquiredWithPrevious, because that
                // calculation compares the name of each child's SelectedSettings.
                settingsEditor.PropertyChanged += DeviceSettingsViewModel_PropertyChanged;
                // Passes the child, the DeviceSettingsList property name and a message that uses
                // the device label to the base class.
                RegisterChildEditor(settingsEditor, nameof(DeviceSettingsList), $"{deviceSettings.Label} is invalid.");
                deviceSettingsListBuilder.Add(settingsEditor);
            }
            DeviceSettingsList = deviceSettingsListBuilder.ToImmutable();

            CameraVisibility = Visibility.Collapsed;
            // The camera choice is shown only when the camera device reports exactly 2 cameras;
            // for any other count it stays collapsed.
            if (cameraComponent.Device.DeviceSettings.Cameras == 2)
            {
                CameraVisibility = Visibility.Visible;
            }

            IlluminationSettingsList = new StandardUserSettingsObservableCollection(acquisitionControllerComponent.Device.IlluminationSettings, services);
            // Both a change to the collection and a rename send control to the same handler, which
            // looks up the selection again from the name stored in the model.
            IlluminationSettingsList.CollectionChanged += IlluminationSettingsList_Changed;
            IlluminationSettingsList.NamesChanged += IlluminationSettingsList_Changed;

            ExposureSettingsList = new StandardUserSettingsObservableCollection(acquisitionControllerComponent.Device.ExposureSettings, services);
            ExposureSettingsList.CollectionChanged += ExposureSettingsList_Changed;
            ExposureSettingsList.NamesChanged += ExposureSettingsList_Changed;

            LoadChannelPresetCommand = new ViewModelCommand(LoadChannelPreset);
            CopySettingsToCommand = new ViewModelCommand(CopyToSettingsTo);

            // NameEdit, IlluminationEdit, ExposureEdit and DeviceSettingsList are listed as
            // dependencies of EnabledEdit, because each of their validators returns null while
            // EnabledEdit is false.
            RegisterProperty(nameof(EnabledEdit), dependsOnProperties: ImmutableList.Create<string>(nameof(NameEdit), nameof(IlluminationEdit), nameof(ExposureEdit), nameof(DeviceSettingsList)));
            RegisterProperty(nameof(NameEdit), ValidateNameEdit);
            RegisterProperty(nameof(IlluminationEdit), ValidateIlluminationEdit);
            RegisterProperty(nameof(ExposureEdit), ValidateExposureEdit);
        }

        public IImmutableList<SettingsProfileViewModel> SettingsProfiles
        {
            get
            {
                return _settingsProfiles;
            }
            set
            {
                // Only a non-null current value blocks the setter, so a first assignment of null
                // still leaves it settable.
                if (_settingsProfiles != null)
                {
                    throw new Exception("Settings profiles can only be set once.");
                }
                SetProperty(nameof(SettingsProfiles), ref _settingsProfiles, value);
            }
        }

        public IImmutableList<ChannelSettingsViewModel> Channels
        {
            get
            {
                return _channels;
            }
            set
            {
                if (_channels != null)
                {
                    throw new Exception("Channels can only be set once.");
                }
                SetProperty(nameof(Channels), ref _channels, value);
                // Once the sibling list exists, the flag can be computed for this channel and for
                // the next enabled channel.
                UpdateAcquiredWithPrevious();
            }
        }

        public string Header { get; }

        public bool AcquiredWithPrevious
        {
            get
            {
                return _acquiredWithPrevious;
            }
            
            // Written only by UpdateAcquiredWithPrevious.
            private set
            {
                if (_acquiredWithPrevious == value)
                {
                    return;
                }
                SetProperty(nameof(AcquiredWithPrevious), ref _acquiredWithPrevious, value);
            }
        }

        public string NameEdit
        {
            get
            {
                return _nameEdit;
            }
            set
            {
                if (_nameEdit == value)
                {
                    return;
                }
                SetEditionProperty(nameof(NameEdit), ref _nameEdit, value);
            }
        }

        public bool EnabledEdit
        {
            get
            {
                return _enabledEdit;
            }
            set
            {
                if (_enabledEdit == value)
                {
                    return;
                }
                SetEditionProperty(nameof(EnabledEdit), ref _enabledEdit, value);
                // Also updates the next enabled channel, because enabling or disabling this
                // channel changes which channel comes before that one.
                UpdateAcquiredWithPrevious();
            }
        }

        /// <summary>
        /// Held as a label string; NthTimePointUtils converts it to and from the model's integer on
        /// save and load.
        /// </summary>
        public string AcquireNthTimePointEdit
        {
            get
            {
                return _acquireNthTimePointEdit;
            }
            set
            {
                if (_acquireNthTimePointEdit == value)
                {
                    return;
                }
                SetEditionProperty(nameof(AcquireNthTimePointEdit), ref _acquireNthTimePointEdit, value);
            }
        }

        public ImageColor ColorEdit
        {
            get
            {
                return _colorEdit;
            }
            set
            {
                if (_colorEdit == value)
                {
                    return;
                }
                SetEditionProperty(nameof(ColorEdit), ref _colorEdit, value);
            }
        }

        public StandardUserSettingsObservableCollection IlluminationSettingsList { get; }

        public SoftwareCommon.UI.UserSettings.UserSettingsItemViewModel<SoftwareCommon.Models.Settings.UserSettings.UserSettingsItem>? IlluminationEdit
        {
            get
            {
                return _illuminationEdit;
            }
            set
            {
                if (_illuminationEdit == value)
                {
                    return;
                }
                SetEditionProperty(nameof(IlluminationEdit), ref _illuminationEdit, value);
            }
        }

        public StandardUserSettingsObservableCollection ExposureSettingsList { get; }

        public SoftwareCommon.UI.UserSettings.UserSettingsItemViewModel<SoftwareCommon.Models.Settings.UserSettings.UserSettingsItem>? ExposureEdit
        {
            get
            {
                return _exposureEdit;
            }
            set
            {
                if (_exposureEdit == value)
                {
                    return;
                }
                SetEditionProperty(nameof(ExposureEdit), ref _exposureEdit, value);
            }
        }

        public Visibility CameraVisibility { get; }

        /// <summary>
        /// True maps to Model.Camera 0 and false to 1. For example, a model with Camera 1 loads as
        /// false and saves back as 1.
        /// </summary>
        public bool CameraOneEdit
        {
            get
            {
                return _cameraOneEdit;
            }
            set
            {
                if (_cameraOneEdit == value)
                {
                    return;
                }
                SetEditionProperty(nameof(CameraOneEdit), ref _cameraOneEdit, value);
            }
        }

        public IImmutableList<DeviceSettingsViewModel> DeviceSettingsList { get; }

        public IImmutableList<Models.Settings.ChannelSettings> ChannelPresets { get; }

        public bool CanEditEnabled
        {
            get
            {
                return _canEditEnabled;
            }
            set
            {
                if (_canEditEnabled == value)
                {
                    return;
                }
                SetProperty(nameof(CanEditEnabled), ref _canEditEnabled, value);
            }
        }
        public bool CanEditName
        {
            get
            {
                return _canEditName;
            }
            set
            {
                if (_canEditName == value)
                {
                    return;
                }
                SetProperty(nameof(CanEditName), ref _canEditName, value);
            }
        }
        public bool CanEditColor
        {
            get
            {
                return _canEditColor;
            }
            set
            {
                if (_canEditColor == value)
                {
                    return;
                }
                SetProperty(nameof(CanEditColor), ref _canEditColor, value);
            }
        }

        public ViewModelCommand LoadChannelPresetCommand { get; }
        public ViewModelCommand CopySettingsToCommand { get; }

        /// <summary>
        /// Refreshes both selectable lists before the base update.
        /// </summary>
        public override void Update()
        {
            IlluminationSettingsList.Update();
            ExposureSettingsList.Update();
            base.Update();
        }

        /// <summary>
        /// Name, Enabled and Color are written only when they are not frozen. The remaining fields
        /// are written every time, and illumination and exposure are stored by their item name, or
        /// null when nothing is selected.
        /// </summary>
        protected override void SaveToModel()
        {
            if (CanEditName)
            {
                Model.Name = NameEdit;
            }
            if (CanEditEnabled)
            {
                Model.Enabled = EnabledEdit;
            }
            Model.AcquireNthTimePoint = NthTimePointUtils.NthTimePointToInt(AcquireNthTimePointEdit);
            if (CanEditColor)
            {
                Model.Color = ColorEdit;
            }
            Model.Illumination = IlluminationEdit?.Name;
            Model.Exposure = ExposureEdit?.Name;
            Model.Camera = CameraOneEdit ? 0 : 1;
            base.SaveToModel();
        }

        protected override void LoadModelToEdition()
        {
            LoadChannelSettings(Model);
            base.LoadModelToEdition();
        }

        /// <summary>
        /// Loads a preset into the edit fields only and does not change the model; it takes effect
        /// on a later save. The parameter must be a ChannelSettings, and the preset is read while
        /// holding its ObjectLock.
        /// </summary>
        private void LoadChannelPreset(object channelSettingsObject)
        {
            if (channelSettingsObject is not Models.Settings.ChannelSettings channelSettings)
            {
                throw new ArgumentException("Value cannot be converted to ChannelSettings type.", nameof(channelSettingsObject));
            }

            lock (channelSettings.ObjectLock)
            {
                LoadChannelSettings(channelSettings);

                foreach (var deviceSettingsViewModel in DeviceSettingsList)
                {
                    // A device in this channel that has no entry in the preset keeps its current
                    // selection.
                    var deviceSettings = channelSettings.DeviceSettings.FirstOrDefault(item => item.Name == deviceSettingsViewModel.DeviceName);
                    if (deviceSettings != null)
                    {
                        // Looks up the item in the child's own list using the settings name stored
                        // in the preset.
                        deviceSettingsViewModel.SelectedSettings = deviceSettingsViewModel.SettingsList.GetItem(deviceSettings.Settings);
                    }
                }
            }
        }

        /// <summary>
        /// Used by both LoadModelToEdition and preset loading. Setting EnabledEdit here can also
        /// set off UpdateAcquiredWithPrevious through its setter.
        /// </summary>
        private void LoadChannelSettings(Models.Settings.ChannelSettings channelSettings)
        {
            NameEdit = channelSettings.Name;
            EnabledEdit = channelSettings.Enabled;
            AcquireNthTimePointEdit = NthTimePointUtils.NthTimePointToLabel(channelSettings.AcquireNthTimePoint);
            ColorEdit = channelSettings.Color;
            IlluminationEdit = IlluminationSettingsList.GetItem(channelSettings.Illumination);
            ExposureEdit = ExposureSettingsList.GetItem(channelSettings.Exposure);
            CameraOneEdit = channelSettings.Camera == 0;
        }

        /// <summary>
        /// For example, take channels A (enabled), B (disabled) and C (enabled). A change on A
        /// skips B, calls C with calledFromPreviousChannel set to true so that C does not pass the
        /// update on again, and then computes A's own value. The calculation uses the edit state of
        /// all channels, not their saved models.
        /// </summary>
        private void UpdateAcquiredWithPrevious(bool calledFromPreviousChannel = false)
        {
            if (Channels == null)
            {
                return;
            }
            int currentChannelIndex = Channels.IndexOf(this);
            // Returns early when this view model is not one of the linked channels.
            if (currentChannelIndex == -1)
            {
                return;
            }
            // Unless called by the previous active channel, also update the next active channel (inactive channels are skipped).
            if (!calledFromPreviousChannel)
            {
                for (int channelIndex = currentChannelIndex + 1; channelIndex < Channels.Count; channelIndex++)
                {
                    if (Channels[channelIndex].EnabledEdit)
                    {
                        Channels[channelIndex].UpdateAcquiredWithPrevious(true);
                        break;
                    }
                }
            }
            // For inactive channels return true.
            if (!EnabledEdit)
            {
                AcquiredWithPrevious = true;
                return;
            }

            var channelEnabledList = Channels.Select(c => c.EnabledEdit).ToList();
            // For each channel, builds a list of each device's selected settings name in
            // DeviceSettingsList order, with null where nothing is selected.
            var channelsDeviceSettingsList = Channels.Select(c => c.DeviceSettingsList.Select(d => d.SelectedSettings?.Name).ToList()).ToList();

            AcquiredWithPrevious = ChannelSyncUtils.IsChannelAcquiredWithPrevious(currentChannelIndex, channelEnabledList, channelsDeviceSettingsList);
        }

        /// <summary>
        /// Copies this channel's saved model into the target channel's model. When there are
        /// unsaved edits, it stops if either channel has errors or if the user declines. It then
        /// saves and stops if the channel is still dirty afterwards. The cast throws if the
        /// parameter is not a ChannelSettingsViewModel.
        /// </summary>
        private void CopyToSettingsTo(object channelObject)
        {
            var channel = (ChannelSettingsViewModel)channelObject;
            if (IsDirty)
            {
                if (channel.HasErrors || HasErrors)
                {
                    _services.PromptService.ShowError("Unable to copy settings. Please correct the errors in your settings before proceeding.");
                    return;
                }
                if (!_services.PromptService.AskYesNoQuestion("There are unsaved changes. Do you want to save changes and then copy settings?"))
                {
                    return;
                }
                Save();
                if (IsDirty)
                {
                    _services.PromptService.ShowError("Unable to save changes. Please correct the errors in your settings before proceeding.");
                    return;
                }
            }

            // The copy comes from Model rather than from the edit fields, so unsaved edits are
            // carried across only through the Save above.
            channel.Model.CopyFrom(Model);
        }

        #region Validation

        /// <summary>
        /// The checks run in order: empty, then file-name characters, then underscore. The
        /// underscore message appears only for a name that passes the file-name check.
        /// </summary>
        private string? ValidateNameEdit()
        {
            if (!EnabledEdit)
            {
                return null;
            }
            if (string.IsNullOrEmpty(NameEdit))
            {
                return "Name must be defined.";
            }
            if (!Validation.IsValidFileName(NameEdit))
            {
                return "Name cannot contain characters not allowed in file names.";
            }
            if (NameEdit.Contains("_"))
            {
                return "Name cannot contain '_' character.";
            }
            return null;
        }

        private string? ValidateIlluminationEdit()
        {
            if (!EnabledEdit)
            {
                return null;
            }
            if (IlluminationEdit == null)
            {
                return "Illumination must be defined.";
            }
            return null;
        }

        private string? ValidateExposureEdit()
        {
            if (!EnabledEdit)
            {
                return null;
            }
            if (ExposureEdit == null)
            {
                return "Exposure must be defined.";
            }
            return null;
        }

        /// <summary>
        /// Errors from the child device editors are hidden while the channel is disabled.
        /// </summary>
        protected override string? ValidateChildEditorsProperty(string propertyName)
        {
            if (!EnabledEdit)
            {
                return null;
            }
            return base.ValidateChildEditorsProperty(propertyName);
        }

        /// <summary>
        /// A frozen property turns off editing of that field, and SaveToModel then leaves the
        /// model's value untouched.
        /// </summary>
        protected override void OnModelPermissionChanged()
        {
            CanEditEnabled = !Model.IsPropertyFrozen(nameof(Model.Enabled));
            CanEditName = !Model.IsPropertyFrozen(nameof(Model.Name));
            CanEditColor = !Model.IsPropertyFrozen(nameof(Model.Color));

            base.OnModelPermissionChanged();
        }

        #endregion Validation

        #region Event handlers

        /// <summary>
        /// Reacts to every property change of a child, whatever the property.
        /// </summary>
        private void DeviceSettingsViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            UpdateAcquiredWithPrevious();
        }

        /// <summary>
        /// Looks up the item again from the model's stored name, not from the current edit, and
        /// passes the assignment to the base class's TryPartialLoadModelToEdition.
        /// </summary>
        private void IlluminationSettingsList_Changed(object? sender, EventArgs e)
        {
            TryPartialLoadModelToEdition(() =>
            {
                IlluminationEdit = IlluminationSettingsList.GetItem(Model.Illumination);
            });
        }

        private void ExposureSettingsList_Changed(object? sender, EventArgs e)
        {
            TryPartialLoadModelToEdition(() =>
            {
                ExposureEdit = ExposureSettingsList.GetItem(Model.Exposure);
            });
        }

        #endregion Event handlers
    }
}
