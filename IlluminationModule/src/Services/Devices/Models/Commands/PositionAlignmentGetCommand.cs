/*
 * Looks up one named position alignment entry in the live pending list and returns it, or an error
 * response when no entry has that name.
 */
using MicroscopeCommon.Models.Commands;
using MicroscopeCommon.Models.Commands.Executors;
using Newtonsoft.Json;
using System.Threading;

namespace IlluminationModule.Services.Devices.Models.Commands
{
    class PositionAlignmentGetCommand : BaseCommand<IlluminationModuleDevice>
    {
        [JsonRequired]
        public string Name { get; set; }

        public override IResponse Apply(IlluminationModuleDevice source, CancellationToken ct)
        {
            var settings = source.PositionAlignmentSettings.GetItem(Name);
            if (settings == null)
                return new BaseResponse("Position alignment settings '" + Name + "' does not exist.");

            return new PositionAlignmentGetResponse(settings);
        }
    }
}
