using System;
using System.Globalization;
using SoftwareCommon.UI.Core;
using StageXYZ.Services.Devices;

namespace ImageViewer.UI.PositionExtension
{
    /// <summary>
    /// Stage position shown over one display: where the stage is, and whether it is at the
    /// position of the displayed image, whose centre is then the stage position. Follows the
    /// stage after every display update.
    /// </summary>
    public class PositionOverlayViewModel : BaseViewModel
    {
        private readonly StageXYZDevice _stageXYZDevice;
        private readonly ImageDisplayViewModel _imageDisplay;
        private string _stageText;
        private bool _isStageAtImage;

        public PositionOverlayViewModel(StageXYZDevice stageXYZDevice, ImageDisplayViewModel imageDisplay)
        {
            _stageXYZDevice = stageXYZDevice;
            _imageDisplay = imageDisplay;
            _imageDisplay.Updated += (sender, e) => Update();
            Update();
        }

        public ImageDisplayViewModel ImageDisplay
        {
            get { return _imageDisplay; }
        }

        public string StageText
        {
            get { return _stageText; }
            private set
            {
                if (_stageText != value)
                    SetProperty(nameof(StageText), ref _stageText, value);
            }
        }

        /// <summary>
        /// True when the stage stands at the named position the displayed image was taken at.
        /// </summary>
        public bool IsStageAtImage
        {
            get { return _isStageAtImage; }
            private set
            {
                if (_isStageAtImage != value)
                    SetProperty(nameof(IsStageAtImage), ref _isStageAtImage, value);
            }
        }

        public void Update()
        {
            var position = _stageXYZDevice.CurrentPosition;
            var x = _stageXYZDevice.CurrentPositionX;
            var y = _stageXYZDevice.CurrentPositionY;
            var z = _stageXYZDevice.CurrentPositionZ;

            StageText = x.HasValue && y.HasValue && z.HasValue
                ? string.Format(CultureInfo.InvariantCulture, "Stage {0}X {1:F1} µm, Y {2:F1} µm, Z {3:F1} µm", position == null ? "" : position + ": ", x, y, z)
                : "Stage position unknown";
            IsStageAtImage = position != null && position == _imageDisplay.ImageDisplay.DatasetPosition.Position;
        }
    }
}
