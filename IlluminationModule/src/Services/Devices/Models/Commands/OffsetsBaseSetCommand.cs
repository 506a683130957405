/*
 * Replaces the device's whole base offset table with the list sent in the command; the new entries
 * are not merged with the old ones.
 */
using IlluminationModule.Models;
using MicroscopeCommon.Models.Commands;
using MicroscopeCommon.Models.Commands.Executors;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Threading;

namespace IlluminationModule.Services.Devices.Models.Commands
{
    class OffsetsBaseSetCommand : BaseCommand<IlluminationModuleDevice>
    {
        [JsonRequired]
        public List<OffsetsBase> OffsetsBase { get; set; }

        public override IResponse Apply(IlluminationModuleDevice source, CancellationToken ct)
        {
            // A branch listed twice yields an error response, and the old table stays in force.
            var error = source.SetOffsetsBase(OffsetsBase);
            if (error != null)
                return new BaseResponse(error);
            return new BaseResponse();
        }
    }
}
