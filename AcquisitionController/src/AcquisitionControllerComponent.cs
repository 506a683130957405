/*
 * Plugs the acquisition controller device into the microscope component framework. Initialize
 * loads this component's settings and builds the view model. LoadDependencies resolves the
 * illumination modules and the photomanipulation component named in those settings and hands them
 * to the device. GetUI builds the panel and, in service mode only, a menu item that toggles pulsed
 * illumination. Failure is reported by returning an error string and success by returning null,
 * except in GetUI, which throws; Initialize must run before LoadDependencies and GetUI, since they
 * read the settings and view model it sets.
 */
namespace AcquisitionController
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using AcquisitionController.Services.Devices;
    using AcquisitionController.UI;
    using AcquisitionController.Models.Settings;
    using IlluminationModule;
    using MicroscopeCommon.Services;
    using MicroscopeCommon.Services.Components;
    using MicroscopeCommon.UI.ComponentUIBundle;
    using Photomanipulation;

    public class AcquisitionControllerComponent :
        BaseDeviceComponent<AcquisitionControllerDevice, AcquisitionControllerViewModel>
    {
        /// <summary>
        /// Filled by Initialize; LoadDependencies reads the component names from it, so it must not
        /// run before Initialize has succeeded.
        /// </summary>
        private AcquisitionControllerComponentSettings _settings;
        /// <summary>
        /// Stays null unless GetUI ran in service mode, which is why UpdateUI checks it before use.
        /// </summary>
        private MenuItem _pulsedIlluminationEnabledMenuItem;
        private AcquisitionControllerViewModel _viewModel;

        protected override AcquisitionControllerViewModel DeviceViewModel
        {
            get { return _viewModel; }
        }

        public override string Initialize(string name, string label, MicroscopeAppServices services)
        {
            String error = base.Initialize(name, label, services);
            if (error != null)
            {
                return error;
            }

            error = services.SettingsManager.LoadComponentSettings(name, out _settings);
            if (error != null)
            {
                return "Settings are not valid. " + error;
            }

            _viewModel = new AcquisitionControllerViewModel(Device, services);

            return null;
        }

        public override string LoadDependencies(ReadOnlyCollection<IComponent> components)
        {
            String error = base.LoadDependencies(components);
            if (error != null)
            {
                return error;
            }

            // Each lookup matches by name and casts with as, so a missing component, one of
            // another type, or a null name in the settings gives null here instead of failing; the
            // null-conditional below then passes a null device on.
            IlluminationModuleComponent illuminModule1 =
                components.FirstOrDefault(c => c.Name == _settings.IlluminModule1Name) as IlluminationModuleComponent;
            IlluminationModuleComponent illuminModule2 =
                components.FirstOrDefault(c => c.Name == _settings.IlluminModule2Name) as IlluminationModuleComponent;
            PhotomanipulationComponent photoman =
                components.FirstOrDefault(c => c.Name == _settings.PhotomanName) as PhotomanipulationComponent;

            // The photomanipulation entry goes over as the component itself, while the two
            // illumination modules go over as their devices.
            Device.LoadDependencies(illuminModule1?.Device, illuminModule2?.Device, photoman);

            return null;
        }

        public override ComponentUIBundle GetUI()
        {
            ComponentUIBundle ui = base.GetUI();

            String error = Services.SettingsManager.GetComponentImage(Name, out var image);
            if (error != null)
            {
                // Unlike the string-returning methods, a missing component image aborts UI
                // building with an exception.
                throw new Exception(error);
            }

            var panel = new PanelInfo(new AcquisitionControllerPanel(DeviceViewModel, image), PanelLocation.AcquisitionControllerTab);

            // Stays null outside service mode, so no menu entry is added to the bundle.
            ReadOnlyCollection<MenuItemInfo> menuItems = null;
            if (Services.PermissionManager.IsService)
            {
                _pulsedIlluminationEnabledMenuItem = new MenuItem() { Header = "Pulsed illumination" };
                _pulsedIlluminationEnabledMenuItem.Click += PulsedIlluminationEnabledMenuItemOnClick;

                menuItems = new List<MenuItemInfo>()
                {
                    new MenuItemInfo(_pulsedIlluminationEnabledMenuItem,
                        new List<string>() { "_Service", MenuName }.AsReadOnly())
                }.AsReadOnly();
            }

            return ui.Add(
                null,
                new List<PanelInfo>() { panel }.AsReadOnly(),
                menuItems);
        }


        public override void UpdateUI()
        {
            base.UpdateUI();

            if (_pulsedIlluminationEnabledMenuItem != null)
            {
                // The checkmark is copied from the device flag here, not in the click handler, so
                // after a click it changes on the next UpdateUI.
                _pulsedIlluminationEnabledMenuItem.IsChecked = Device.PulsedIlluminationEnabled;
            }
        }

        private void PulsedIlluminationEnabledMenuItemOnClick(object sender, RoutedEventArgs e)
        {
            // Reads the device's current value, not the menu item's IsChecked, to decide the new
            // state.
            Device.PulsedIlluminationEnabled = !Device.PulsedIlluminationEnabled;
        }
    }
}
