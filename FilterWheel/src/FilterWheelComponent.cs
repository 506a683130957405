/*
 * Connects a filter wheel device to the microscope application. Initialize runs the base setup,
 * then loads this component's settings under its name, then builds the view model around the
 * device. GetUI then adds one panel, built from that view model and the component image, to the
 * base UI bundle. GetUI reads both the settings and the view model, so it relies on Initialize
 * having returned null first.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MicroscopeCommon.Services.Components;
using MicroscopeCommon.UI.ComponentUIBundle;
using MicroscopeCommon.UI.Core;
using FilterWheel.Models;
using FilterWheel.Services.Devices;
using FilterWheel.UI;

namespace FilterWheel {
    /// <summary>
    /// This class is a component that allows interacting with a connected filter wheel device.
    /// </summary>
    public class FilterWheelComponent : BaseDeviceComponent<FilterWheelDevice, FilterWheelViewModel> {
        /// <summary>
        /// Loaded in Initialize. Its PanelLocation decides which tab the panel is placed on.
        /// </summary>
        private FilterWheelComponentSettings _settings;
        private FilterWheelViewModel _viewModel;

        protected override FilterWheelViewModel DeviceViewModel {
            get { return _viewModel; }
        }

        public override string Initialize(string name, string label, MicroscopeCommon.Services.MicroscopeAppServices services) {
            // Each step returns at the first error, so the view model is created only after the
            // base setup and the settings load have both succeeded.
            string error = base.Initialize(name, label, services);
            if (error != null) { return error; }

            error = services.SettingsManager.LoadComponentSettings<FilterWheelComponentSettings>(name, out _settings);
            if (error != null) { return "Settings are not valid. " + error; }

            _viewModel = new FilterWheelViewModel(Device, services);

            return null;
        }

        public override ComponentUIBundle GetUI() {
            string error;
            string image;

            var bundle = base.GetUI();

            error = Services.SettingsManager.GetComponentImage(Name, out image);
            // GetUI has no error result, so a failure to get the image is thrown as an exception.
            if (error != null) { throw new Exception(error); }
            var panel = new PanelInfo(new FilterWheelPanel(DeviceViewModel, image), GetPanelType(_settings.PanelLocation));

            return bundle.Add(null, new List<PanelInfo> { panel }.AsReadOnly(), null);
        }

        private static PanelLocation GetPanelType(FilterWheelPanelLocation location) {
            switch (location) {
                case FilterWheelPanelLocation.Illumination:
                    return PanelLocation.IlluminationFilterWheelTab;
                case FilterWheelPanelLocation.Emission1:
                    return PanelLocation.EmissionFilterWheelTabLeft;
                case FilterWheelPanelLocation.Emission2:
                    return PanelLocation.EmissionFilterWheelTabRight;
                default:
                    // Any value other than the three mapped ones, such as an integer cast to the
                    // enum, throws here.
                    throw new Exception(string.Format("Unexpected enum value {0}", location));
            }
        }
    }
}
