using MicroscopeCommon.Models.Settings;
using MicroscopeCommon.Services.Devices;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace FilterWheel.Models {
    /// <summary>
    /// Settings class for the filter wheel component.
    /// </summary>
    public class FilterWheelComponentSettings : BaseComponentSettings<FilterWheelComponent> {
        /// <summary>
        /// Configures how the filter wheel component's set action interacts with the logical positions system.
        /// </summary>
        [JsonRequired, JsonConverter(typeof(StringEnumConverter))]
        public SetMode SetMode { get; set; }

        /// <summary>
        /// Specifies the SetLabel's logical position label, and must be provided when SetMode is set to 'GlobalLabel'.
        /// </summary>
        public string SetLabel { get; set; }

        /// <summary>
        /// Specifies the SetLinkedDevice's linked logical position device, and must be provided when SetMode is set to 'LinkedDevice'.
        /// </summary>
        public string SetLinkedDevice { get; set; }

        /// <summary>
        /// Specifies which tab in GUI the component is shows on.
        /// </summary>
        [JsonRequired, JsonConverter(typeof(StringEnumConverter))]
        public FilterWheelPanelLocation PanelLocation { get; set; }

        /// <summary>
        /// Validates the SetLabel, and ensures it is provided if needed depending on the SetMode value. Returns an error
        /// string if there is any issue, otherwise returns null.
        /// </summary>
        public string ValidateSettings() {
            // Only SetLabel is checked; SetLinkedDevice is not validated here.
            if (SetMode != SetMode.None && SetLabel == null) {
                return "SetLabel must be provided unless SetMode is set to None.";
            }
            else {
                return null;
            }
        }
    }
}
