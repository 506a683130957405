/*
 * Configuration of the RTC 1 driver, read from JSON; every property is JsonRequired, so Newtonsoft
 * rejects a file missing any of them. AOVoltages and AOOffsetEncoding are read per analogue
 * channel up to AOCount.
 */
using AcquisitionController.Services.Drivers;
using MicroscopeCommon.Models.Settings;
using Newtonsoft.Json;
using System.Collections.Generic;


namespace AcquisitionController.Services.Drivers.Models.Settings
{
    internal class RTC1AcquisitionControllerDriverSettings : BaseDriverSettings<RTC1AcquisitionControllerDriver>
    {
        [JsonRequired]
        public string IPAddress { get; set; }

        [JsonRequired]
        public int Port { get; set; }

        [JsonRequired]
        public int AOCount { get; set; }

        [JsonRequired]
        public List<string> AOVoltages { get; set; }

        [JsonRequired]
        public List<bool> AOOffsetEncoding { get; set; }

        [JsonRequired]
        public int DOCount { get; set; }
    }
}
