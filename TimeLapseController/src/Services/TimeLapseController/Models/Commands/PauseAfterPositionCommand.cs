/*
 * Command that sets the given controller's PauseAfterPosition flag to true;
 * NoPauseAfterPositionCommand sets it back to false.
 */
using System.Threading;
using MicroscopeCommon.Models.Commands;
using MicroscopeCommon.Services.Components;

namespace TimeLapseController.Services.TimeLapseController.Models.Commands
{
    internal class PauseAfterPositionCommand : BaseCommand<TimeLapseController>
    {
        public override IResponse Apply(TimeLapseController source, CancellationToken ct)
        {
            source.PauseAfterPosition = true;

            // The response wraps null; setting the flag is the only effect.
            return new BaseResponse(null);
        }
    }
}
