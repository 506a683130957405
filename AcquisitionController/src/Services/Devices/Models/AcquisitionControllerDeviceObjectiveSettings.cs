/*
 * Per-objective tilt factors for the two illumination paths, each marked with a default value of
 * zero.
 */
using MicroscopeCommon.Models.Settings;
using System.ComponentModel;

namespace AcquisitionController.Services.Devices.Models
{
    public class AcquisitionControllerDeviceObjectiveSettings : IObjectiveSettings
    {
        [DefaultValue(0)]
        public double Illumin1TiltFactor { set; get; }

        [DefaultValue(0)]
        public double Illumin2TiltFactor { set; get; }
    }
}
