/*
 * Plugs the illumination device into the host application. Initialize loads this component's
 * settings and builds the view model. LoadDependencies then uses those settings to find the stage
 * component by name and hand its device to the illumination device. GetUI builds a panel for one
 * of two tab locations, plus menu entries. UpdateUI keeps the service-only bypass checkbox in step
 * with the permission manager. Initialize must run before LoadDependencies and GetUI, since both
 * read _settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MicroscopeCommon.Services.Components;
using IlluminationModule.Models.Settings;
using IlluminationModule.Services.Devices;
using IlluminationModule.UI;
using MicroscopeCommon.Services;
using MicroscopeCommon.UI.ComponentUIBundle;
using SoftwareCommon.Services;
using StageXYZ;

namespace IlluminationModule
{
    public class IlluminationModuleComponent : BaseDeviceComponent<IlluminationModuleDevice, IlluminationModuleViewModel>
    {
        /// <summary>
        /// Header of the Components menu entry that runs CalculateBaseOffsetsCommand on the view
        /// model.
        /// </summary>
        private const string CalculateBaseOffsetsMenuHeader = "Calculate base offsets";

        private IlluminationModuleComponentSettings _settings;
        private IlluminationModuleViewModel _viewModel;
        /// <summary>
        /// Stays null unless GetUI ran for a service user, which is why UpdateUI checks it before
        /// use.
        /// </summary>
        private MenuItem _illuminationBypassMinMaxValidationMenuItem;

        protected override IlluminationModuleViewModel DeviceViewModel
        {
            get { return _viewModel; }
        }

        /// <summary>
        /// Stops at the first error and returns it as a string; a null return means success.
        /// Settings are loaded before the view model is built so that later calls can rely on
        /// _settings.
        /// </summary>
        public override string Initialize(string name, string label, MicroscopeAppServices services)
        {
            var error = base.Initialize(name, label, services);
            if (error != null)
                return error;

            error = services.SettingsManager.LoadComponentSettings(name, out _settings);
            if (error != null)
                return "Settings are not valid. " + error;

            _viewModel = new IlluminationModuleViewModel(Device, services);

            return null;
        }

        public override string LoadDependencies(ReadOnlyCollection<IComponent> components)
        {
            var error = base.LoadDependencies(components);
            if (error != null)
                return error;

            // If no component has the configured name, or the match is not a StageXYZComponent,
            // the cast yields null and the device receives null as its stage.
            var stageXYZComponent = components.FirstOrDefault(c => c.Name == _settings.StageXYZName) as StageXYZComponent;
            Device.LoadDependencies(stageXYZComponent?.Device);

            return null;
        }

        public override ComponentUIBundle GetUI()
        {
            var componentUi = base.GetUI();

            string image;
            string error;
            // Unlike the string-returning methods above, a missing image throws here, so GetUI
            // fails as a whole.
            error = Services.SettingsManager.GetComponentImage(Name, out image);
            if (error != null)
                throw new Exception(error);
            var panels = new List<PanelInfo> { new PanelInfo(new IlluminationModulePanel(DeviceViewModel, image), GetPanelType(_settings.PanelLocation)) }.AsReadOnly();

            var menuItems = new List<MenuItemInfo> { new MenuItemInfo(new MenuItem { Header = CalculateBaseOffsetsMenuHeader, Command = DeviceViewModel.CalculateBaseOffsetsCommand}, new List<string> { "_Components", MenuName }.AsReadOnly()) };

            // Add "Light Sheet Settings :Bypass  min/max validation" in the service menu
            if (Services.PermissionManager.IsService)
            {
                // This item is only created for service users. Its checked state is not set here;
                // UpdateUI sets it from the bypass permission.
                _illuminationBypassMinMaxValidationMenuItem = new MenuItem { Header = "Light Sheet Settings: Bypass min/max validation" };
                _illuminationBypassMinMaxValidationMenuItem.Click += IlluminationBypassMinMaxValidationMenuItemOnClick;
                menuItems.Add(new MenuItemInfo(_illuminationBypassMinMaxValidationMenuItem, new List<string> { "_Service", MenuName }.AsReadOnly()));
            }

            // Add the ui in the componentUi
            return componentUi.Add(null, panels, menuItems.AsReadOnly());
        }

        /// <summary>
        /// Maps the configured location: Illumination1 goes to the left tab and Illumination2 to
        /// the right tab. Any other value throws.
        /// </summary>
        private static PanelLocation GetPanelType(IlluminationModulePanelLocation location)
        {
            switch (location)
            {
                case IlluminationModulePanelLocation.Illumination1:
                    return PanelLocation.IlluminationModuleTabLeft;
                case IlluminationModulePanelLocation.Illumination2:
                    return PanelLocation.IlluminationModuleTabRight;
                default:
                    throw new Exception(string.Format("Unexpected enum value {0}", location));
            }
        }

        #region UpdateUI

        /// <summary>
        /// This variable is useful to update the UI only when the permissions have changed.
        /// </summary>
        private int _lastKnownPermissionManagerVersion = -1;

        /// <summary>
        /// Runs repeatedly. The permission lookup is skipped unless the permission manager's
        /// ModifiedVersion differs from the last one seen. Starting at -1 makes the first call
        /// refresh, as long as the manager's version is not -1.
        /// </summary>
        public override void UpdateUI()
        {
            base.UpdateUI();

            if (Services.PermissionManager.ModifiedVersion != _lastKnownPermissionManagerVersion)
            {
                _lastKnownPermissionManagerVersion = Services.PermissionManager.ModifiedVersion;

                if (_illuminationBypassMinMaxValidationMenuItem != null)
                {
                    var isChecked = Services.PermissionManager.HasPermission(IlluminationSettingsViewModel.BypassMinMaxValidationPermission);
                    _illuminationBypassMinMaxValidationMenuItem.IsChecked = isChecked;
                }
            }
        }

        #endregion

        /// <summary>
        /// Toggles the bypass permission by writing the negation of its current value. The checkbox
        /// follows through UpdateUI rather than here.
        /// </summary>
        private void IlluminationBypassMinMaxValidationMenuItemOnClick(object sender, RoutedEventArgs e)
        {
            var newValue = !Services.PermissionManager.HasPermission(IlluminationSettingsViewModel.BypassMinMaxValidationPermission);
            Services.PermissionManager.SetPermission(IlluminationSettingsViewModel.BypassMinMaxValidationPermission, newValue);
        }
    }
}
