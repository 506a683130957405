using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ImageViewer.Models.Settings;
using ImageViewer.UI;
using ImageViewer.UI.Extensions;
using ImageViewer.UI.IlluminationExtension;
using ImageViewer.UI.PhotomanipulationExtension;
using ImageViewer.UI.PositionExtension;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Components;
using Photomanipulation;
using StageXYZ;

namespace ImageViewer
{
    /// <summary>
    /// The image viewer component. Its model is what the camera writes to; its container control
    /// is shown in the camera window, with the illumination, stage position and photomanipulation
    /// overlays. The control is created on first use only, so the component starts without WPF.
    /// </summary>
    public class ImageViewerComponent : BaseComponent
    {
        private ImageViewerComponentSettings _settings;
        private ImageViewerContainerControl _imageViewerContainerControl;
        private Action _updateView;

        public Models.ImageViewer ImageViewer { get; private set; }

        public IlluminationExtensionViewModel IlluminationExtensionViewModel { get; private set; }

        /// <summary>
        /// Null when the stage of the settings does not exist.
        /// </summary>
        public PositionExtensionViewModel PositionExtensionViewModel { get; private set; }

        /// <summary>
        /// Null when the settings name no photomanipulation component, or it does not exist.
        /// </summary>
        public PhotomanipulationExtensionViewModel PhotomanipulationExtensionViewModel { get; private set; }

        public ImageViewerContainerControl ImageViewerContainerControl
        {
            get
            {
                if (_imageViewerContainerControl == null)
                    CreateContainerControl();
                return _imageViewerContainerControl;
            }
        }

        public override string Initialize(string name, string label, MicroscopeAppServices services)
        {
            var error = base.Initialize(name, label, services);
            if (error != null)
                return error;

            error = services.SettingsManager.LoadComponentSettings(name, out _settings);
            if (error != null)
                return $"Settings are not valid. {error}";

            // Created here, since the camera takes the model in its LoadDependencies.
            ImageViewer = new Models.ImageViewer();
            IlluminationExtensionViewModel = new IlluminationExtensionViewModel(_settings);

            return null;
        }

        public override string LoadDependencies(ReadOnlyCollection<IComponent> components)
        {
            var error = base.LoadDependencies(components);
            if (error != null)
                return error;

            var stageXYZComponent = components.FirstOrDefault(c => c.Name == _settings.StageXYZName) as StageXYZComponent;
            if (stageXYZComponent?.Device != null)
                PositionExtensionViewModel = new PositionExtensionViewModel(stageXYZComponent.Device);

            var photomanipulationComponent = components.FirstOrDefault(c => c.Name == _settings.PhotomanName) as PhotomanipulationComponent;
            if (photomanipulationComponent != null)
                PhotomanipulationExtensionViewModel = new PhotomanipulationExtensionViewModel(photomanipulationComponent);

            return null;
        }

        public override void UpdateUI()
        {
            base.UpdateUI();
            _updateView?.Invoke();
        }

        private void CreateContainerControl()
        {
            var extensions = new List<BaseImageViewerExtension>
            {
                new UI.IlluminationExtension.IlluminationExtension { ViewModel = IlluminationExtensionViewModel },
                new UI.PositionExtension.PositionExtension { ViewModel = PositionExtensionViewModel },
                new UI.PhotomanipulationExtension.PhotomanipulationExtension { ViewModel = PhotomanipulationExtensionViewModel }
            };
            _imageViewerContainerControl = new ImageViewerContainerControl(ImageViewer, extensions);
            _updateView = _imageViewerContainerControl.Update;
        }
    }
}
