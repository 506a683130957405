using MicroscopeCommon.Models.Settings;
using Newtonsoft.Json;

namespace StageXYZ.Services.Drivers.Models.Settings
{
    /// <summary>
    /// The settings class of the driver.
    /// </summary>
    internal class SoftwareStageXYZDriverSettings : BaseDriverSettings<SoftwareStageXYZDriver>
    {
        /// <summary>
        /// Time delay of each function in milliseconds. Just used for tests.
        /// </summary>
        [JsonRequired]
        public int Delay { get; set; }
    }
}
