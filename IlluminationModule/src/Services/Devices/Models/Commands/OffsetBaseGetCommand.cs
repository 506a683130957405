/*
 * Returns a copy of the device's base scanner offsets, one entry per branch.
 */
using MicroscopeCommon.Models.Commands;
using MicroscopeCommon.Models.Commands.Executors;
using System.Threading;

namespace IlluminationModule.Services.Devices.Models.Commands
{
    class OffsetBaseGetCommand : BaseCommand<IlluminationModuleDevice>
    {
        public override IResponse Apply(IlluminationModuleDevice source, CancellationToken ct)
        {
            return new OffsetsBaseGetResponse(source.OffsetsBase);
        }
    }
}
