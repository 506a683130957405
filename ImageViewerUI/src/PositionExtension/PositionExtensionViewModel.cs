using SoftwareCommon.UI.Core;
using StageXYZ.Services.Devices;

namespace ImageViewer.UI.PositionExtension
{
    /// <summary>
    /// View model of the stage position extension: gives each display an overlay model that
    /// follows the stage of the viewer's settings.
    /// </summary>
    public class PositionExtensionViewModel : BaseViewModel
    {
        private readonly StageXYZDevice _stageXYZDevice;

        public PositionExtensionViewModel(StageXYZDevice stageXYZDevice)
        {
            _stageXYZDevice = stageXYZDevice;
        }

        public PositionOverlayViewModel CreateNewOverlay(ImageDisplayViewModel imageDisplay)
        {
            return new PositionOverlayViewModel(_stageXYZDevice, imageDisplay);
        }
    }
}
