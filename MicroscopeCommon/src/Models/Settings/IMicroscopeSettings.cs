/*
 * Top-level settings contract whose JSON must include the list of components, held as strings.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using SoftwareCommon.Models.Settings;

namespace MicroscopeCommon.Models.Settings {
    public interface IMicroscopeSettings : ISettings {
	    [JsonRequired]
	    List<string> Components { get; }
    }
}
