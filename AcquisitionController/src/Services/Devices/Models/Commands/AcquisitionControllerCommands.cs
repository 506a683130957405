/*
 * Two commands read from JSON which, when applied to an AcquisitionControllerDevice, pass their
 * fields to its Acquire or LaserAblateUV method and wrap the result in a BaseResponse.
 */
using System.Threading;
using AcquisitionController.Services.Devices.Models;
using AcquisitionController.Services.Drivers.Models;
using MicroscopeCommon.Models.Commands;
using Newtonsoft.Json;

namespace AcquisitionController.Services.Devices.Models.Commands
{
    internal class AcquireCommand : BaseCommand<AcquisitionControllerDevice>
    {
        /// <summary>
        /// JsonRequired makes Newtonsoft deserialization fail when this property is absent or null.
        /// </summary>
        [JsonRequired]
        public string? IlluminationSettings { get; set; }
        [JsonRequired]
        public string? ExposureSettings { get; set; }
        public override IResponse Apply(AcquisitionControllerDevice source, CancellationToken ct)
        {
            // Both camera lines are triggered; an absent camera 2 only toggles an unused line.
            return new BaseResponse(source.Acquire(IlluminationSettings, ExposureSettings, true, true));
        }
    }

    public class LaserAblateUVCommand : BaseCommand<AcquisitionControllerDevice>
    {
        /// <summary>
        /// If PulseCount is missing, deserialization fails instead of the count defaulting to zero.
        /// </summary>
        [JsonRequired]
        public int PulseCount { get; set; }
        public override IResponse Apply(AcquisitionControllerDevice source, CancellationToken ct)
        {
            return new BaseResponse(source.LaserAblateUV(PulseCount));
        }
    }
}
