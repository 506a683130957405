using System;
using Photomanipulation;
using Photomanipulation.Models;
using SoftwareCommon.UI.Core;

namespace ImageViewer.UI.PhotomanipulationExtension
{
    /// <summary>
    /// Where the photomanipulation region of the displayed stage position lies in the image, in
    /// pixels: the position's offset (µm) from the image centre, and the size (µm) and rotation
    /// (degrees) of its region. Follows the settings after every display update.
    /// </summary>
    public class PhotomanipulationMarkingOverlay : BaseViewModel
    {
        private readonly PhotomanipulationComponent _photomanipulationComponent;
        private Tuple<double, double, double, double, double, RegionType> _marking;

        public PhotomanipulationMarkingOverlay(PhotomanipulationComponent photomanipulationComponent, ImageDisplayViewModel imageDisplay)
        {
            _photomanipulationComponent = photomanipulationComponent;
            ImageDisplay = imageDisplay;
            ImageDisplay.Updated += (sender, e) => Update();
            Update();
        }

        public ImageDisplayViewModel ImageDisplay { get; }

        /// <summary>
        /// False when the displayed position has no photomanipulation settings or region.
        /// </summary>
        public bool IsDefined => _marking != null;

        public double CenterX => _marking?.Item1 ?? 0;

        public double CenterY => _marking?.Item2 ?? 0;

        public double Width => _marking?.Item3 ?? 0;

        public double Height => _marking?.Item4 ?? 0;

        public double Rotation => _marking?.Item5 ?? 0;

        public RegionType Type => _marking?.Item6 ?? RegionType.Point;

        /// <summary>
        /// Raises a change of "Marking" when any value changed.
        /// </summary>
        public void Update()
        {
            var metadata = ImageDisplay.ImageDisplay.Metadata;
            var positionName = ImageDisplay.ImageDisplay.DatasetPosition.Position;
            var positionSettings = metadata == null || positionName == null ? null : _photomanipulationComponent.GetActivePositionSettings(positionName);
            var regionSettings = positionSettings == null ? null : _photomanipulationComponent.GetActiveRegionSettings(positionSettings.Region);

            Tuple<double, double, double, double, double, RegionType> marking = null;
            if (regionSettings != null)
            {
                marking = Tuple.Create(
                    metadata.ImageSize.Width / 2.0 + positionSettings.OffsetX / metadata.VoxelXSize,
                    metadata.ImageSize.Height / 2.0 + positionSettings.OffsetY / metadata.VoxelYSize,
                    regionSettings.Width / metadata.VoxelXSize,
                    regionSettings.Height / metadata.VoxelYSize,
                    regionSettings.Rotation,
                    regionSettings.Type);
            }

            if (Equals(marking, _marking))
                return;
            _marking = marking;
            OnPropertyChanged("Marking");
        }
    }
}
