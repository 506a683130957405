using System.ComponentModel;
using Newtonsoft.Json;
using SoftwareCommon.Models.Settings;

namespace MicroscopeControl.Models.Settings
{
    /// <summary>
    /// Settings/Microscope/ApplicationSettings.json: the settings version and the settings sets
    /// the startup window selects first.
    /// </summary>
    public class ApplicationSettings : IApplicationSettings
    {
        /// <summary>
        /// The version the settings were converted to; the settings converters stamp it.
        /// </summary>
        [JsonRequired]
        public string Version { get; set; }

        /// <summary>
        /// Names of sub-folders of Settings/Microscope, Settings/Objective, Settings/Drivers and
        /// Settings/User; null leaves the choice empty.
        /// </summary>
        [DefaultValue(null)]
        public string DefaultMicroscope { get; set; }

        [DefaultValue(null)]
        public string DefaultObjective { get; set; }

        [DefaultValue(null)]
        public string DefaultDrivers { get; set; }

        [DefaultValue(null)]
        public string DefaultUser { get; set; }

        [DefaultValue(null)]
        public License License { get; set; }
    }
}
