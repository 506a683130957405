/*
 * Exposes the device's illumination and exposure preset lists to the UI as two list-box view
 * models, each reading stored lists through its own conversion manager that holds a single
 * converter. Update refreshes both lists before the base update, and SelectStartupSettings selects
 * the first item in each. Illumination items are built by a factory that supplies the device's
 * illumination names and labels; no factory is passed for exposure items.
 */
namespace AcquisitionController.UI
{
    using System.Collections.Generic;
    using System.Linq;
    using AcquisitionController.Models.Settings;
    using AcquisitionController.Services.Devices;
    using MicroscopeCommon.Services;
    using MicroscopeCommon.Services.SettingsConverter;
    using MicroscopeCommon.UI.Core;
    using SoftwareCommon.UI.UserSettings.ListBox;
    using SoftwareCommon.Models.Settings.UserSettings;
    using SoftwareCommon.Services.SettingsConverter;
    using SoftwareCommon.UI.Core;

    public class AcquisitionControllerViewModel : DeviceViewModel
    {
        /// <summary>
        /// Static, so every instance of this view model shares one conversion manager per list
        /// type.
        /// </summary>
        private static readonly UserSettingsConversionManager IlluminationSettingsConversionManager =
            new UserSettingsConversionManager(new List<IUserSettingsConverter>() { new UserSettingsListConverterV2_2_0_0() }
                .AsReadOnly());

        private static readonly UserSettingsConversionManager ExposureSettingsConversionManager =
            new UserSettingsConversionManager(new List<IUserSettingsConverter>() { new UserSettingsListConverterV2_2_0_0() }
                .AsReadOnly());

        private readonly AcquisitionControllerDevice _acquisitionControllerDevice;

        public AcquisitionControllerViewModel(AcquisitionControllerDevice acquisitionControllerDevice,
            MicroscopeAppServices services) :
            base(acquisitionControllerDevice, services)
        {
            _acquisitionControllerDevice = acquisitionControllerDevice;

            IlluminationSettingsListBox = new UserSettingsListBoxViewModel<IlluminationUserSettings,
                IlluminationSettingsViewModel>(
                acquisitionControllerDevice.IlluminationSettings,
                services,
                IlluminationSettingsConversionManager,
                CreateIlluminationSettingsViewModel);


            ExposureSettingsListBox = new UserSettingsListBoxViewModel<ExposureUserSettings,
                ExposureSettingsViewModel>(acquisitionControllerDevice.ExposureSettings, services,
                ExposureSettingsConversionManager);
        }

        public UserSettingsListBoxViewModel<IlluminationUserSettings, IlluminationSettingsViewModel>
            IlluminationSettingsListBox
        {
            get;
        }

        public UserSettingsListBoxViewModel<ExposureUserSettings, ExposureSettingsViewModel> ExposureSettingsListBox
        {
            get;
        }

        public override void Update()
        {
            IlluminationSettingsListBox.Update();
            ExposureSettingsListBox.Update();

            base.Update();
        }

        public override void SelectStartupSettings()
        {
            // FirstOrDefault leaves a selection null when its list has no presets instead of
            // throwing.
            IlluminationSettingsListBox.SelectedItem = IlluminationSettingsListBox.Items.FirstOrDefault();
            ExposureSettingsListBox.SelectedItem = ExposureSettingsListBox.Items.FirstOrDefault();
        }

        /// <summary>
        /// Passed to the illumination list box as the item factory; each call reads the device's
        /// illumination names and labels, so each item gets one intensity editor per configured
        /// illumination.
        /// </summary>
        private IlluminationSettingsViewModel CreateIlluminationSettingsViewModel(IlluminationUserSettings model)
        {
            return new IlluminationSettingsViewModel(model, Services, _acquisitionControllerDevice.IlluminationNames,
                _acquisitionControllerDevice.IlluminationLabels);
        }
    }
}
