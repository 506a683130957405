/*
 * Applying this command sets the controller's PauseAfterPositionAcquired flag and returns a plain
 * BaseResponse with no message.
 */
using System.Threading;
using MicroscopeCommon.Models.Commands;

namespace TimeLapseController.Services.TimeLapseController.Models.Commands;

internal class PauseAfterPositionAcquiredCommand
    : BaseCommand<TimeLapseController>
{
    public override IResponse Apply(TimeLapseController source, CancellationToken ct)
    {
        source.PauseAfterPositionAcquired = true;
        return new BaseResponse();
    }
}
