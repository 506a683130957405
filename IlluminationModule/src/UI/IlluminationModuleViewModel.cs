/*
 * Presents the illumination device to the UI. It wraps the device's illumination settings and
 * position alignment settings in list box view models and exposes commands to apply a selected
 * setting and to compute base offsets. Update pulls the device's current illumination, position
 * and Z translation each cycle, then refreshes both lists. CalculateBaseOffsets folds each
 * illumination setting's translations and rotations into the device's OffsetsBase entries, using
 * the scanner factors. It zeroes those settings and copies the result to the clipboard as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Newtonsoft.Json;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Devices;
using MicroscopeCommon.Services.SettingsConverter;
using IlluminationModule.Models;
using IlluminationModule.Models.Settings;
using IlluminationModule.Services.Devices;
using MicroscopeCommon.UI.Core;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.UserSettings.ListBox;
using SoftwareCommon.Utilities;

namespace IlluminationModule.UI
{
    public class IlluminationModuleViewModel : DeviceViewModel
    {
        private readonly IlluminationModuleDevice _illuminationModuleDevice;
        private string _currentIllumination;
        private string _currentPosition;

        #region SettingsConversionManager

        /// <summary>
        /// Each list gets its own static conversion manager, shared by every instance of this view
        /// model, although both are built from the same single converter.
        /// </summary>
        private static readonly UserSettingsConversionManager IlluminationSettingsConversionManager = new UserSettingsConversionManager(
            new List<IUserSettingsConverter> { new UserSettingsListConverterV2_2_0_0() }.AsReadOnly());

        private static readonly UserSettingsConversionManager PositionAlignmentSettingsConversionManager = new UserSettingsConversionManager(
            new List<IUserSettingsConverter> { new UserSettingsListConverterV2_2_0_0() }.AsReadOnly());

        #endregion

        #region Properties

        public UserSettingsListBoxViewModel<IlluminationUserSettings, IlluminationSettingsViewModel> IlluminationSettingsListBox { get; }

        public PositionAlignmentSettingsListBoxViewModel PositionAlignmentSettingsListBox { get; }

        public ViewModelCommand SetCommand { get; }

        public ViewModelCommand CalculateBaseOffsetsCommand { get; }

        public string CurrentIllumination
        {
            get { return _currentIllumination; }
            private set
            {
                if (_currentIllumination == value) return;
                SetProperty(ref _currentIllumination, value);
            }
        }

        public string CurrentPosition
        {
            get { return _currentPosition; }
            private set
            {
                if (_currentPosition == value) return;
                SetProperty(ref _currentPosition, value);
            }
        }

        private double _currentTranslationZUser;

        /// <summary>
        /// Private because only Update writes it. Its setter also raises a change for
        /// CurrentTranslationZUserText, which is derived from it and has no setter to raise its
        /// own.
        /// </summary>
        private double CurrentTranslationZUser
        {
            get { return _currentTranslationZUser; }
            set
            {
                if (_currentTranslationZUser == value) return;
                SetProperty(ref _currentTranslationZUser, value);
                OnPropertyChanged("CurrentTranslationZUserText");
            }
        }

        public string CurrentTranslationZUserText
        {
            // Rounds to one decimal, so 12.345 is shown as "12.3 μm".
            get { return $"{Math.Round(CurrentTranslationZUser, 1)} μm"; }
        }

        public Visibility TranslationYVisibility { get; }

        #endregion

        public IlluminationModuleViewModel(IlluminationModuleDevice illuminationModuleDevice, MicroscopeAppServices services)
            : base(illuminationModuleDevice, services)
        {
            _illuminationModuleDevice = illuminationModuleDevice;
            IlluminationSettingsListBox = new UserSettingsListBoxViewModel<IlluminationUserSettings, IlluminationSettingsViewModel>(
                illuminationModuleDevice.IlluminationSettings, services, IlluminationSettingsConversionManager);
            PositionAlignmentSettingsListBox = new PositionAlignmentSettingsListBoxViewModel(
                illuminationModuleDevice.PositionAlignmentSettings, services, PositionAlignmentSettingsConversionManager);
            SetCommand = new ViewModelCommand(Set);
            CalculateBaseOffsetsCommand = new ViewModelCommand(CalculateBaseOffsets);

            // Read once at construction, so later changes to ShowTranslationY do not affect the
            // visibility.
            TranslationYVisibility = illuminationModuleDevice.DeviceSettings.ShowTranslationY ? Visibility.Visible : Visibility.Collapsed;

            _currentTranslationZUser = 0;
        }

        #region Methods

        /// <summary>
        /// Aborts with a warning if any of the four factors is null. For each OffsetsBase entry,
        /// every illumination setting with the same Branch is added in. Example: TranslationZ=2,
        /// RotationZ=1, factor1=0.5, factor4=3. On a device whose name contains "2", Scanner1Offset
        /// gains 2*0.5-1*3=-2 and Scanner4Offset gains -3. On other devices they gain 4 and +3.
        /// TranslationY is neither used nor cleared.
        /// </summary>
        public void CalculateBaseOffsets()
        {
            if (_illuminationModuleDevice.Scanner1Factor == null || _illuminationModuleDevice.Scanner2Factor == null ||
                _illuminationModuleDevice.Scanner3Factor == null || _illuminationModuleDevice.Scanner4Factor == null)
            {
                Services.PromptService.ShowWarning("Scanner factors are not available.");
                return;
            }

            // The side is decided only by whether the device name contains the character "2". This
            // flips the sign of the RotationZ terms for Scanner1 and Scanner4.
            var isStageDeviceLeft = _illuminationModuleDevice.Name.Contains("2");

            var offsetsBaseList = _illuminationModuleDevice.DeviceSettings.OffsetsBase;

            foreach (var illuminationSetting in offsetsBaseList)
            {
                foreach (var setting in _illuminationModuleDevice.IlluminationSettings.GetItems())
                {
                    if (illuminationSetting.Branch == setting.Branch)
                    {
                        if (isStageDeviceLeft)
                        {
                            illuminationSetting.Scanner1Offset += setting.TranslationZ * (double)_illuminationModuleDevice.Scanner1Factor -
                                setting.RotationZ * (double)_illuminationModuleDevice.Scanner4Factor;
                        }
                        else
                        {
                            illuminationSetting.Scanner1Offset += setting.TranslationZ * (double)_illuminationModuleDevice.Scanner1Factor +
                                 setting.RotationZ * (double)_illuminationModuleDevice.Scanner4Factor;
                        }

                        // With TranslationX=0, the RotationX*factor3 added here is cancelled by
                        // the Scanner3 term below, so Scanner2 plus Scanner3 changes only by
                        // -TranslationX*factor2.
                        illuminationSetting.Scanner2Offset += (-1 * setting.TranslationX * (double)_illuminationModuleDevice.Scanner2Factor) +
                             (setting.RotationX * (double)_illuminationModuleDevice.Scanner3Factor);
                        illuminationSetting.Scanner3Offset += -1 * setting.RotationX * (double)_illuminationModuleDevice.Scanner3Factor;

                        if (isStageDeviceLeft)
                        {
                            illuminationSetting.Scanner4Offset += -1 * setting.RotationZ * (double)_illuminationModuleDevice.Scanner4Factor;
                        }
                        else
                        {
                            illuminationSetting.Scanner4Offset += setting.RotationZ * (double)_illuminationModuleDevice.Scanner4Factor;
                        }

                        // set scanner values to 0
                        setting.TranslationX = 0;
                        // Zeroing happens inside the branch loop. If two OffsetsBase entries share
                        // a branch, only the first receives the values, and later ones add zero.
                        // Running the command again adds nothing unless the settings were edited.
                        setting.RotationX = 0;
                        setting.TranslationZ = 0;
                        setting.RotationZ = 0;
                    }
                }
            }

            // convert to json to show in msg box
            var json = JsonConvert.SerializeObject(offsetsBaseList, Formatting.Indented);

            // Serializes the whole OffsetsBase list, including entries whose branch matched no
            // setting and so were left unchanged.
            Clipboard.SetText(json);
            Services.PromptService.ShowInfo("Calculated base offsets copied to clipboard.\n" + json);

            // To update the IlluminationSettingsListBox.SelectedItem with the new values.
            IlluminationSettingsListBox.SelectedItem?.Cancel();
        }

        public void Set()
        {
            if (IlluminationSettingsListBox.SelectedItem != null)
            {
                // Applies the selected setting by name. A null selection falls through to the
                // error prompt instead.
                Set(IlluminationSettingsListBox.SelectedItem.Name);
                return;
            }
            Services.PromptService.ShowError("Set: No light sheet settings is currently selected.");
        }

        private void Set(string settings)
        {
            // Starts the device's set operation with a null second argument. Only a non-null Error
            // on the returned result is reported, as an error prompt.
            var result = _illuminationModuleDevice.BeginSet(settings, null);
            if (result.Error != null)
                Services.PromptService.ShowError("Set: " + result.Error);
        }

        #endregion

        /// <summary>
        /// Copies the device's current values into the bindable properties first, so the list
        /// refreshes and the selected item's update run after those values are in place.
        /// </summary>
        public override void Update()
        {
            base.Update();

            CurrentIllumination = _illuminationModuleDevice.CurrentIllumination;
            CurrentPosition = _illuminationModuleDevice.CurrentPosition;
            CurrentTranslationZUser = _illuminationModuleDevice.CurrentTranslationZUser;

            IlluminationSettingsListBox.Update();
            PositionAlignmentSettingsListBox.Update();
            IlluminationSettingsListBox.SelectedItem?.Update();
        }

        public override void SelectStartupSettings()
        {
            // Leaves the illumination selection unchanged when the device reports no current
            // illumination. The position alignment list selects its first item, or null if it is
            // empty.
            if (_illuminationModuleDevice.CurrentIllumination != null)
                IlluminationSettingsListBox.SelectedItem = IlluminationSettingsListBox.Items.GetItem(_illuminationModuleDevice.CurrentIllumination);
            PositionAlignmentSettingsListBox.SelectedItem = PositionAlignmentSettingsListBox.Items.FirstOrDefault();
        }
    }
}
