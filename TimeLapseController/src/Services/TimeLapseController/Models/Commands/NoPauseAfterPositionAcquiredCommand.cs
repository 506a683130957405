/*
 * Applying this command clears the controller's PauseAfterPositionAcquired flag and returns a
 * plain BaseResponse with no message.
 */
using System.Threading;
using MicroscopeCommon.Models.Commands;

namespace TimeLapseController.Services.TimeLapseController.Models.Commands;

internal class NoPauseAfterPositionAcquiredCommand
    : BaseCommand<TimeLapseController>
{
    public override IResponse Apply(TimeLapseController source, CancellationToken ct)
    {
        source.PauseAfterPositionAcquired = false;
        return new BaseResponse();
    }
}
