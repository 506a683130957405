using MicroscopeCommon.Models.Settings;
using Newtonsoft.Json;

namespace Camera.Services.Drivers.Models
{
    /// <summary>
    /// Settings of the SDK3 camera driver: the sensor size, the cameras of the two views by their
    /// index in the system (null leaves the view without a camera), whether a camera's image is
    /// flipped, and the frame buffers queued to each camera.
    /// </summary>
    public class AndorCameraDriverSettings : BaseDriverSettings<AndorCameraDriver>
    {
        [JsonRequired]
        public int SensorWidth { get; set; }

        [JsonRequired]
        public int SensorHeight { get; set; }

        public int? View1Camera1 { get; set; }

        public int? View2Camera1 { get; set; }

        public bool View1Camera1FlipVertically { get; set; }

        public bool View2Camera1FlipVertically { get; set; }

        [JsonRequired]
        public int BufferLength { get; set; }
    }
}
