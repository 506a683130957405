/*
 * Wires the XYZ stage device into the application's WPF shell. Initialize must run first: it
 * builds the stage view model and the hand controller view model from the device. GetUI then uses
 * both to build a stage tab panel and menu entries. The speed and tile overlap entries send values
 * to view model commands and take their check marks from one-way bindings back to the view model.
 * A checkable View entry opens and closes a hand controller window; UpdateUI refreshes that
 * window's view model and Dispose closes it.
 */
using MicroscopeCommon.Services.Components;
using MicroscopeCommon.UI.ComponentUIBundle;
using SoftwareCommon.Resources.Converters;
using SoftwareCommon.UI.Core;
using StageXYZ.Services.Devices;
using StageXYZ.UI;
using StageXYZ.UI.VirtualHandControllerWindow;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ControlsMenuItem = System.Windows.Controls.MenuItem;

namespace StageXYZ
{
    public class StageXYZComponent : BaseDeviceComponent<StageXYZDevice, StageXYZViewModel>
    {
        #region StaticFields

        /// <summary>
        /// The three axes use identical sub-item labels; only the parent header, and so the
        /// submenu, tells them apart.
        /// </summary>
        private const string SpeedXMenuHeader = "Speed X";
        private const string SetSpeedXMaximumMenuHeader = "Maximum";
        private const string SetSpeedX10000MenuHeader = "Fast (10mm/s)";
        private const string SetSpeedX1000MenuHeader = "Slow (1mm/s)";

        private const string SpeedYMenuHeader = "Speed Y";
        private const string SetSpeedYMaximumMenuHeader = "Maximum";
        private const string SetSpeedY10000MenuHeader = "Fast (10mm/s)";
        private const string SetSpeedY1000MenuHeader = "Slow (1mm/s)";

        private const string SpeedZMenuHeader = "Speed Z";
        private const string SetSpeedZMaximumMenuHeader = "Maximum";
        private const string SetSpeedZ10000MenuHeader = "Fast (10mm/s)";
        private const string SetSpeedZ1000MenuHeader = "Slow (1mm/s)";

        private const string MinTileOverlapMenuHeader = "Min. tile overlap";

        /// <summary>
        /// Each value becomes one checkable item under the tile overlap submenu, in this order,
        /// labelled 7%, 10% and 15%.
        /// </summary>
        private static readonly ReadOnlyCollection<double> MinTileOverlapOptions = new List<double>() { 7, 10, 15 }.AsReadOnly();

        #endregion

        #region Fields

        /// <summary>
        /// Replaced by a new window each time the View entry is checked, and not cleared when that
        /// window closes, so after the first opening it stays non-null.
        /// </summary>
        private VirtualHandControllerWindow _virtualHandControllerWindow;
        /// <summary>
        /// Created once in Initialize and handed to every window, so each reopened window shows the
        /// same view model.
        /// </summary>
        private VirtualHandControllerViewModel _virtualHandControllerViewModel;

        #endregion
        #region Properties

        public StageXYZViewModel ViewModel { get; private set; }
        protected override StageXYZViewModel DeviceViewModel => ViewModel;

        #endregion

        #region Methods

        /// <summary>
        /// The base call runs first; if it returns an error string, that string is passed on and
        /// neither view model is created, so ViewModel stays null.
        /// </summary>
        public override string Initialize(string name, string label, MicroscopeCommon.Services.MicroscopeAppServices services)
        {
            string error = base.Initialize(name, label, services);
            if (error != null) return error;

            ViewModel = new StageXYZViewModel(Device, services);
            _virtualHandControllerViewModel = new VirtualHandControllerViewModel(Device);
            return null;
        }

        public override ComponentUIBundle GetUI()
        {
            ComponentUIBundle ui = base.GetUI();

            // The range marker icon converters look their icons up in the application resources.
            Application.Current.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/StageXYZ;component/src/Resources/Icons.xaml") });

            ControlsMenuItem showVirtualHandControllerMenuItem = new System.Windows.Controls.MenuItem { Header = "Virtual Hand Controller", IsCheckable = true };
            MenuItemInfo showVirtualHandControllerMenuItemInfo = new MenuItemInfo(showVirtualHandControllerMenuItem, new List<string> { "_View" }.AsReadOnly());
            // Checking the entry builds a fresh window owned by the main window, so it stays in
            // front of it and is minimised with it.
            showVirtualHandControllerMenuItem.Checked += (sender, args) => 
            {
                _virtualHandControllerWindow = new VirtualHandControllerWindow(_virtualHandControllerViewModel); 
                _virtualHandControllerWindow.Owner = Application.Current.MainWindow;
                // Closing the window from its own title bar unchecks the entry, keeping the check
                // mark in step with whether a window is open.
                _virtualHandControllerWindow.Closed += (sender2, args2) => 
                {
                    showVirtualHandControllerMenuItem.IsChecked = false;
                };
                _virtualHandControllerWindow.Show();
            };
            // The null check covers an uncheck that happens before any window was created.
            showVirtualHandControllerMenuItem.Unchecked += (sender, args) => _virtualHandControllerWindow?.Close();

            // GetUI returns a bundle rather than an error string, so a failed image lookup is
            // raised as an exception instead.
            string error = Services.SettingsManager.GetComponentImage(Name, out string image);
            if(error != null)
            {
                throw new Exception(error);
            }
            PanelInfo panelInfo = new PanelInfo(new StageXYZPanel(ViewModel, image), PanelLocation.StageXYZTab);

            // Each axis gets three entries; the Maximum entry passes 0 as its command parameter
            // and the others pass 10000 and 1000.
            MenuItemInfo setSpeedXMaximumMenuItemInfo = GetSpeedMenuItem(SetSpeedXMaximumMenuHeader, SpeedXMenuHeader, ViewModel.SetSpeedXCommand, "CurrentSpeedX", 0);
            MenuItemInfo setSpeedX10000MenuItemInfo = GetSpeedMenuItem(SetSpeedX10000MenuHeader, SpeedXMenuHeader, ViewModel.SetSpeedXCommand, "CurrentSpeedX", 10000);
            MenuItemInfo setSpeedX1000MenuItemInfo = GetSpeedMenuItem(SetSpeedX1000MenuHeader, SpeedXMenuHeader, ViewModel.SetSpeedXCommand, "CurrentSpeedX", 1000);
            MenuItemInfo setSpeedYMaximumMenuItemInfo = GetSpeedMenuItem(SetSpeedYMaximumMenuHeader, SpeedYMenuHeader, ViewModel.SetSpeedYCommand, "CurrentSpeedY", 0);
            MenuItemInfo setSpeedY10000MenuItemInfo = GetSpeedMenuItem(SetSpeedY10000MenuHeader, SpeedYMenuHeader, ViewModel.SetSpeedYCommand, "CurrentSpeedY", 10000);
            MenuItemInfo setSpeedY1000MenuItemInfo = GetSpeedMenuItem(SetSpeedY1000MenuHeader, SpeedYMenuHeader, ViewModel.SetSpeedYCommand, "CurrentSpeedY", 1000);
            MenuItemInfo setSpeedZMaximumMenuItemInfo = GetSpeedMenuItem(SetSpeedZMaximumMenuHeader, SpeedZMenuHeader, ViewModel.SetSpeedZCommand, "CurrentSpeedZ", 0);
            MenuItemInfo setSpeedZ10000MenuItemInfo = GetSpeedMenuItem(SetSpeedZ10000MenuHeader, SpeedZMenuHeader, ViewModel.SetSpeedZCommand, "CurrentSpeedZ", 10000);
            MenuItemInfo setSpeedZ1000MenuItemInfo = GetSpeedMenuItem(SetSpeedZ1000MenuHeader, SpeedZMenuHeader, ViewModel.SetSpeedZCommand, "CurrentSpeedZ", 1000);

            List<MenuItemInfo> menuItemInfos = new List<MenuItemInfo>
            {
                showVirtualHandControllerMenuItemInfo, setSpeedXMaximumMenuItemInfo, setSpeedX10000MenuItemInfo, setSpeedX1000MenuItemInfo,
                setSpeedYMaximumMenuItemInfo, setSpeedY10000MenuItemInfo, setSpeedY1000MenuItemInfo, setSpeedZMaximumMenuItemInfo,
                setSpeedZ10000MenuItemInfo, setSpeedZ1000MenuItemInfo
            };
            foreach (double minTileOverlap in MinTileOverlapOptions)
            {
                MenuItemInfo minTileOvelapMenuItemInfo = GetMinTileOverlapMenuItem(minTileOverlap);
                menuItemInfos.Add(minTileOvelapMenuItemInfo);
            }

            return ui.Add(null, new List<PanelInfo> { panelInfo }.AsReadOnly(), menuItemInfos.AsReadOnly());
        }

        /// <summary>
        /// Builds one speed entry. Clicking it runs the axis command with speedValue, and IsChecked
        /// follows the view model property named by currentSpeedSource through IsEqualConverter.
        /// For example, when CurrentSpeedX is 1000, only the X Slow entry matches its parameter and
        /// shows checked. The entry is filed under _Components, the component's menu name and the
        /// axis header.
        /// </summary>
        private MenuItemInfo GetSpeedMenuItem(string header, string parentHeader, ViewModelCommand command, string currentSpeedSource, double speedValue)
        {
            ControlsMenuItem speedsMenuItem = new System.Windows.Controls.MenuItem
            {
                Header = header,
                Command = command,
                CommandParameter = speedValue,
                IsCheckable = true
            };
            // The binding is one-way, so the view model, refreshed from the device, decides the
            // check mark and nothing is written back from the menu.
            speedsMenuItem.SetBinding(System.Windows.Controls.MenuItem.IsCheckedProperty, new Binding(currentSpeedSource) { Source = ViewModel, Mode = BindingMode.OneWay, Converter = new IsEqualConverter(), ConverterParameter = speedValue });
            return new MenuItemInfo(speedsMenuItem, new List<string> { "_Components", MenuName, parentHeader }.AsReadOnly());
        }

        private MenuItemInfo GetMinTileOverlapMenuItem(double minTileOverlap)
        {
            // The 0.# format drops a zero fraction and keeps one decimal, so 7 becomes 7% and 7.5
            // would become 7.5%.
            string header = $"{minTileOverlap:0.#}%";
            ControlsMenuItem minTileOverlapMenuItem = new System.Windows.Controls.MenuItem
            {
                Header = header,
                Command = ViewModel.SetMinTileOverlapCommand,
                CommandParameter = minTileOverlap,
                IsCheckable = true
            };
            // Checked only for the entry whose value IsEqualConverter finds equal to the view
            // model's MinTileOverlap.
            minTileOverlapMenuItem.SetBinding(System.Windows.Controls.MenuItem.IsCheckedProperty, new Binding("MinTileOverlap") { Source = ViewModel, Mode = BindingMode.OneWay, Converter = new IsEqualConverter(), ConverterParameter = minTileOverlap });
            // The entries are greyed out while the view model reports the overlap as not editable.
            minTileOverlapMenuItem.SetBinding(UIElement.IsEnabledProperty, new Binding("CanEditMinTileOverlap") { Source = ViewModel });
            return new MenuItemInfo(minTileOverlapMenuItem, new List<string> { "_Components", MenuName, MinTileOverlapMenuHeader }.AsReadOnly());
        }

        /// <summary>
        /// The hand controller view model is refreshed only once a window has been opened; before
        /// that only the base refresh runs.
        /// </summary>
        public override void UpdateUI()
        {
            base.UpdateUI();
            if (_virtualHandControllerWindow != null)
            {
                _virtualHandControllerViewModel.Update();
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            // Closes the most recently created window, if one was ever created, after the base
            // disposal.
            _virtualHandControllerWindow?.Close();
        }

        #endregion
    }
}
