using IlluminationModule.Models;
using MicroscopeCommon.Models.Settings;
using SoftwareCommon.Models.Settings;

namespace IlluminationModule.Models.Settings
{
    /// <summary>
    /// Panel location types indicate which connection the module is on. Illumination1, Illumination2
    /// </summary>
    public enum IlluminationModulePanelLocation
    {
        /// <summary>
        /// Illumination1 module connection
        /// </summary>
        Illumination1,

        /// <summary>
        /// Illumination2 module connection
        /// </summary>
        Illumination2
    }
}
