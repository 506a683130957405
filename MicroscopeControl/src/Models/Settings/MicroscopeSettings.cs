using System.Collections.Generic;
using MicroscopeCommon.Models.Settings;
using Newtonsoft.Json;

namespace MicroscopeControl.Models.Settings
{
    /// <summary>
    /// MicroscopeSettings.json of a microscope settings set: the names of the components to start,
    /// in start order; each has a &lt;name&gt;_Component.json beside it.
    /// </summary>
    public class MicroscopeSettings : IMicroscopeSettings
    {
        [JsonRequired]
        public List<string> Components { get; set; }
    }
}
