using MicroscopeCommon.Models.Settings;
using Newtonsoft.Json;

namespace StageXYZ.Services.Drivers.Models.Settings
{
    /// <summary>
    /// The settings class of the driver.
    /// </summary>
    internal class SmarActMCSStageXYZDriverSettings : BaseDriverSettings<SmarActMCSStageXYZDriver>
    {
        /// <summary>
        /// The IP of the controller.
        /// </summary>
        [JsonRequired]
        public string IPAddress { get; set; }

        /// <summary>
        /// The port of the controller.
        /// </summary>
        [JsonRequired]
        public int Port { get; set; }

        /// <summary>
        /// The controler to us ("MCS", "MCS2")
        /// </summary>
        [JsonRequired]
        public string Controller { get; set; }

        /// <summary>
        /// The hold time of the actuator used durring connection to find reference postion.
        /// By default is set to 100ms on all axis.
        /// </summary>
        public int[] HoldTimes { get; set; } = new int[] { 100, 100, 100 };

        /// <summary>
        /// Indicates if the reference drecitons of the axes are reverse.
        /// </summary>
        [JsonRequired]
        public bool[] ReverseRefDirection { get; set; }

        /// <summary>
        /// Reference order. ("XYZ", "ZYX")
        /// </summary>
        [JsonRequired]
        public string ReferenceOrder { get; set; }
    }
}
