using MicroscopeCommon.Models.Settings;
using Newtonsoft.Json;

namespace Camera.Services.Drivers.Models
{
    /// <summary>
    /// Settings of the simulated camera: the size of its sensor in pixels.
    /// </summary>
    public class SoftwareCameraDriverSettings : BaseDriverSettings<SoftwareCameraDriver>
    {
        [JsonRequired]
        public int SensorWidth { get; set; }

        [JsonRequired]
        public int SensorHeight { get; set; }
    }
}
