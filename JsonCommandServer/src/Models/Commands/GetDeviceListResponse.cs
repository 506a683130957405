/*
 * Success response carrying the parallel device name and type lists; passing null to the base
 * means no error.
 */
using System.Collections.Generic;
using MicroscopeCommon.Models.Commands;
using Newtonsoft.Json;

namespace JsonCommandServer.Models.Commands
{
    class GetDeviceListResponse : BaseResponse
    {
        public GetDeviceListResponse(List<string> deviceNames, List<string> deviceTypes) : base(null)
        {
            DeviceNames = deviceNames;
            DeviceTypes = deviceTypes;
        }

        /// <summary>
        /// Both lists must be present when this JSON is read back.
        /// </summary>
        [JsonRequired]
        public List<string> DeviceNames { get; }

        [JsonRequired]
        public List<string> DeviceTypes { get; }
    }
}
