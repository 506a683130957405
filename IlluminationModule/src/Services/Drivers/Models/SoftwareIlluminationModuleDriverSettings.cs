using MicroscopeCommon.Models.Settings;
using Newtonsoft.Json;

namespace IlluminationModule.Services.Drivers.Models
{
    /// <summary>
    /// Settings of the software test driver; Delay is in milliseconds because it is passed to
    /// Thread.Sleep.
    /// </summary>
    class SoftwareIlluminationModuleDriverSettings : BaseDriverSettings<SoftwareIlluminationModuleDriver>
    {
        /// <summary>
        /// The number of branches the connected light sheet supports.
        /// </summary>
        [JsonRequired]
        public int BranchCount { get; set; }

        /// <summary>
        /// The time it takes to set the light sheet position.
        /// </summary>
        [JsonRequired]
        public int Delay { get; set; }
    }
}
