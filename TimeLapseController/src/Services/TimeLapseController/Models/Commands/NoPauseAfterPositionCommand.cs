/*
 * Command that clears the PauseAfterPosition flag on the given controller when applied, without
 * checking the cancellation token.
 */
using System.Threading;
using MicroscopeCommon.Models.Commands;
using MicroscopeCommon.Services.Components;

namespace TimeLapseController.Services.TimeLapseController.Models.Commands
{
    internal class NoPauseAfterPositionCommand : BaseCommand<TimeLapseController>
    {
        public override IResponse Apply(TimeLapseController source, CancellationToken ct)
        {
            source.PauseAfterPosition = false;

            // The response wraps null, so callers get no result data back.
            return new BaseResponse(null);
        }
    }
}
