/*
 * Wires the camera device into the microscope application as a component. Initialize runs the base
 * setup, loads this component's settings, configures Jetraw support in the OME-TIFF stack writer
 * and builds the view model. LoadDependencies then finds the stage and image viewer components by
 * the names held in those settings and hands their devices to the camera device. GetUI builds the
 * camera window around the image viewer's container control and adds a menu entry bound to the
 * view model's save-offset command. The calls must come in that order, because each later step
 * reads _settings, _viewModel or _imageViewerComponent set by an earlier one.
 */
#region Using Directives
using Camera.Models.Settings;
using Camera.Services.Devices;
using Camera.Services.SettingsConverters;
using Camera.UI;

using ImageIO.Services.ImageWriters;
using ImageViewer;
using ImageViewer.Models.Settings;
using ImageViewer.UI;
using MicroscopeCommon.Services.Components;
using MicroscopeCommon.Services.SettingsConverter;
using MicroscopeCommon.UI.ComponentUIBundle;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Services;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.UI;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.UserSettings;
using SoftwareCommon.UI.UserSettings.ListBox;
using SoftwareCommon.Utilities;
using StageXYZ;
using StageXYZ.Services.Devices;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microscope = MicroscopeCommon;
#endregion

namespace Camera
{
    public class CameraComponent : Microscope.Services.Components.BaseDeviceComponent<CameraDevice, CameraViewModel>
    {
        #region Constants
        private const string SaveCameraOffsetMenuHeader = "Save camera offset";
        #endregion

        #region Member Variables
        /// <summary>
        /// Loaded in Initialize and read again in LoadDependencies for the stage and image viewer
        /// component names; it is null until Initialize has loaded it.
        /// </summary>
        private CameraComponentSettings _settings;
        /// <summary>
        /// Set in LoadDependencies; GetUI reads its ImageViewerContainerControl without a null
        /// check, so it has to be found here before GetUI runs.
        /// </summary>
        private ImageViewerComponent _imageViewerComponent;
        private CameraViewModel _viewModel;
        #endregion

        #region Properties
        /// <summary>
        /// Hands the base class the view model created in Initialize; it is null before then.
        /// </summary>
        protected override CameraViewModel DeviceViewModel
        {
            get
            {
                return _viewModel;
            }
        }
        #endregion

        #region Constructors
        public CameraComponent()
        {
        }
        #endregion

        #region Methods
        public override string Initialize(string name, string label, Microscope.Services.MicroscopeAppServices services)
        {
            // Initialize parent class
            var error = base.Initialize(name, label, services);
            // Each step returns the first error string it meets, and a null result means success,
            // as the final return shows.
            if (error != null) return error;

            // Load settings
            error = services.SettingsManager.LoadComponentSettings(name, out _settings);
            if (error != null) return $"Settings are not valid. {error}";

            // Jetraw tiff support
            OMETiffStackWriter.InitializeJetraw(_settings.JetrawEnable, _settings.JetrawDevice, _settings.JetrawLiceseKey);

            // Create DeviceViewModel
            _viewModel = new CameraViewModel(Device, services);

            return null;
        }

        public override string LoadDependencies(ReadOnlyCollection<Microscope.Services.Components.IComponent> components)
        {
            // Load base dependencies
            var error = base.LoadDependencies(components);
            if (error != null) return error;

            // Get dependencies
            var stageXYZComponent = components.FirstOrDefault(c => c.Name == _settings.StageXYZName) as StageXYZComponent;
            // Both lookups match on Name and cast with as, so a missing component or one of
            // another type yields null; the null-conditional accesses then pass null devices to
            // the camera device instead of failing here.
            _imageViewerComponent = components.FirstOrDefault(c => c.Name == _settings.ImageViewerName) as ImageViewerComponent;

            // Load dependencies
            Device.LoadDependencies(stageXYZComponent?.Device, _imageViewerComponent?.ImageViewer);

            return null;
        }

        public override Microscope.UI.ComponentUIBundle.ComponentUIBundle GetUI()
        {
            // Get base UI
            var bundle = base.GetUI();

            // Throw exception if there's an error loading the image
            var error = Services.SettingsManager.GetComponentImage(Name, out string imageSource);
            // A missing component image is raised as an exception, unlike the error strings the
            // other methods return.
            if (error != null) throw new Exception(error);

            // Main window
            var window = new CameraWindow(DeviceViewModel, imageSource, _imageViewerComponent.ImageViewerContainerControl);

            // Menu items
            var saveCameraOffsetMenuItem = new MenuItem
            {
                Header = SaveCameraOffsetMenuHeader
            };
            // The menu item runs the view model's command directly, so saving goes through
            // CameraViewModel.SaveCameraOffset and its error prompt.
            saveCameraOffsetMenuItem.Command = DeviceViewModel.SaveCameraOffsetCommand;

            // Adds the single window and one menu item whose path is _Components followed by this
            // component's MenuName.
            return bundle.Add(new List<Window>() { window }.AsReadOnly(), null, new List<Microscope.UI.ComponentUIBundle.MenuItemInfo>()
            {
                new Microscope.UI.ComponentUIBundle.MenuItemInfo(saveCameraOffsetMenuItem, new List<string>() { "_Components", MenuName }.AsReadOnly())
            }.AsReadOnly());
        }
        #endregion
    }
}
