using System.Collections.Generic;
using MicroscopeCommon.Models.Settings;
using MicroscopeCommon.Services.Devices;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace IlluminationModule.Models.Settings
{
    /// <summary>
    /// Settings of the illumination module component, read from JSON; ValidateSettings must be
    /// called after loading because the JSON attributes alone cannot express the rule between
    /// SetMode and SetLabel.
    /// </summary>
    public class IlluminationModuleComponentSettings : BaseComponentSettings<IlluminationModuleComponent>
    {
        /// <summary>
        /// Stage XYZ device used to scan the sample through the light sheet.
        /// </summary>
        [JsonRequired]
        public string StageXYZName { get; set; }

        /// <summary>
        /// Stored as the enum name rather than its number, so renaming a SetMode member breaks
        /// existing configuration files.
        /// </summary>
        [JsonRequired]
        [JsonConverter(typeof(StringEnumConverter))]
        public SetMode SetMode { get; set; }

        /// <summary>
        /// The device that should be set. It must be defined unless SetMode is set to None.
        /// </summary>
        public string SetLabel { get; set; }

        /// <summary>
        /// The linked device that should be set.
        /// </summary>
        public string SetLinkedDevice { get; set; }

        /// <summary>
        /// The Y translation could be needed in case only one rail is installed. Normally this
        /// option should be set to false.
        /// </summary>
        [JsonRequired]
        public bool ShowTranslationY { get; set; }

        /// <summary>
        /// The panel might have to be moved at the right corner when no other panel is open.
        /// </summary>
        [JsonRequired]
        [JsonConverter(typeof(StringEnumConverter))]
        public IlluminationModulePanelLocation PanelLocation { get; set; }

        /// <summary>
        /// Checks if the settings contained in this class are valid.
        /// </summary>
        /// <returns>Returns null in case the settings are valid, otherwise an error.</returns>
        public string ValidateSettings()
        {
            // Only null is rejected; an empty SetLabel passes this check.
            if (SetMode != SetMode.None && SetLabel == null)
            {
                return $"{nameof(SetLabel)} must be provided unless {nameof(SetMode)} is set to " +
                        $"{nameof(SetMode.None)}.";
            }

            // Null means valid, matching the error-string convention used by the drivers.
            return null;
        }

        /// <summary>
        /// The offsets of the X-axis of the stage controller when the scanner is turned off.
        /// These values must be calibrated at regular time intervals.
        /// </summary>
        public List<double> Scanner1Offsets { get; set; } = new List<double>();

        /// <summary>
        /// The offsets of the X-axis of the stage controller when the scanner is turned off.
        /// These values must be calibrated at regular time intervals.
        /// </summary>
        public List<double> Scanner2Offsets { get; set; } = new List<double>();

        /// <summary>
        /// The base values of the axes of the stage controller.
        /// </summary>
        public List<OffsetsBase> OffsetsBase { get; set; } = new List<OffsetsBase>();
    }
}
