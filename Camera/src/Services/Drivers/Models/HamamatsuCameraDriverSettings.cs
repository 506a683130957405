using MicroscopeCommon.Models.Settings;
using Newtonsoft.Json;

namespace Camera.Services.Drivers.Models
{
    /// <summary>
    /// Settings of the DCAM camera driver: the sensor size, the cameras of the two views (found by a
    /// part of their camera ID, such as the serial number; null leaves the view without a camera),
    /// whether a camera's image is flipped, and the frames of each camera's ring buffer.
    /// </summary>
    public class HamamatsuCameraDriverSettings : BaseDriverSettings<HamamatsuCameraDriver>
    {
        [JsonRequired]
        public int SensorWidth { get; set; }

        [JsonRequired]
        public int SensorHeight { get; set; }

        public string View1Camera1 { get; set; }

        public string View2Camera1 { get; set; }

        public bool View1Camera1FlipVertically { get; set; }

        public bool View2Camera1FlipVertically { get; set; }

        [JsonRequired]
        public int BufferLength { get; set; }
    }
}
