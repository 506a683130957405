/*
 * Holds the one Delay setting, which the software driver passes to Thread.Sleep, in milliseconds,
 * before most of its operations.
 */
using MicroscopeCommon.Models.Settings;
using Newtonsoft.Json;


namespace AcquisitionController.Services.Drivers.Models.Settings
{
    internal class SoftwareAcquisitionControllerDriverSettings : BaseDriverSettings<SoftwareAcquisitionControllerDriver>
    {
        [JsonRequired]
        public int Delay { get; set; }
    }
}
