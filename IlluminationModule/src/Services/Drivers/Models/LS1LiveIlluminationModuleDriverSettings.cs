using System.Collections.Generic;
using MicroscopeCommon.Models.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace IlluminationModule.Services.Drivers.Models
{
    /// <summary>
    /// Driver settings for the LS1 Live hardware, checked in Initialize.
    /// </summary>
    class LS1LiveIlluminationModuleDriverSettings : BaseDriverSettings<LS1LiveIlluminationModuleDriver>
    {
        /// <summary>
        /// The number of branches the connected light sheet supports.
        /// </summary>
        [JsonRequired]
        public int BranchCount { get; set; }

        /// <summary>
        /// IP address of the Smaract MCS controller. If the 'Controller' flag is set to 'MCS',
        /// use the IP address of the first MCS. If 'MCS2' is selected, insert the IP address of
        /// the second MCS.
        /// </summary>
        [JsonRequired]
        public string IPAddress { get; set; }

        /// <summary>
        /// IP port number of the Smaract MCS controller. If the 'Controller' flag is set to 'MCS',
        /// use the port number of the first MCS. If 'MCS2' is selected, insert the port number of
        /// the second MCS.
        /// </summary>
        [JsonRequired]
        public int Port { get; set; }

        /// <summary>
        /// MCS controller model number.
        /// 'MCS' Use for M/C series (January 2024) or earlier.
        /// 'MCS2' For newer products.
        /// </summary>
        [JsonRequired]
        public string Controller { get; set; }

        /// <summary>
        /// Passed unchanged to the controller when connecting.
        /// </summary>
        [JsonRequired]
        public bool[] ReverseRefDirection { get; set; }

        /// <summary>
        /// Per-branch base position of the Y translation axis, indexed by branch - 1; count must
        /// equal BranchCount.
        /// </summary>
        [JsonRequired]
        public List<int> Axis0Offsets { get; set; }

        /// <summary>
        /// Per-branch base angle of mirror axis 1; count must equal BranchCount.
        /// </summary>
        [JsonRequired]
        public List<int> Axis1Offsets { get; set; }

        /// <summary>
        /// Per-branch base angle of mirror axis 2; count must equal BranchCount.
        /// </summary>
        [JsonRequired]
        public List<int> Axis2Offsets { get; set; }
    }
}
