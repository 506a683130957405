using Photomanipulation;
using SoftwareCommon.UI.Core;

namespace ImageViewer.UI.PhotomanipulationExtension
{
    /// <summary>
    /// View model of the photomanipulation extension: gives each display a marking model that
    /// follows the photomanipulation component of the viewer's settings.
    /// </summary>
    public class PhotomanipulationExtensionViewModel : BaseViewModel
    {
        private readonly PhotomanipulationComponent _photomanipulationComponent;

        public PhotomanipulationExtensionViewModel(PhotomanipulationComponent photomanipulationComponent)
        {
            _photomanipulationComponent = photomanipulationComponent;
        }

        public PhotomanipulationMarkingOverlay CreateNewOverlay(ImageDisplayViewModel imageDisplay)
        {
            return new PhotomanipulationMarkingOverlay(_photomanipulationComponent, imageDisplay);
        }
    }
}
