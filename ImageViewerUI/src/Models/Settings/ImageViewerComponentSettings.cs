using MicroscopeCommon.Models.Settings;
using Newtonsoft.Json;

namespace ImageViewer.Models.Settings
{
    /// <summary>
    /// Settings of the image viewer component: the stage and the photomanipulation component its
    /// overlays follow, and the directions of the two light sheets in degrees.
    /// </summary>
    public class ImageViewerComponentSettings : BaseComponentSettings<ImageViewerComponent>
    {
        [JsonRequired]
        public string StageXYZName { get; set; }

        /// <summary>
        /// Only set on microscopes with a photomanipulation component.
        /// </summary>
        public string PhotomanName { get; set; }

        [JsonRequired]
        public double Illumination1Angle { get; set; }

        [JsonRequired]
        public double Illumination2Angle { get; set; }
    }
}
