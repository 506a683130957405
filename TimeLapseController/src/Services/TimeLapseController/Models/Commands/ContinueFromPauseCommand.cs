/*
 * Resumes a paused time lapse by asking the controller to continue and turns any error reason it
 * returns into a failure response that names this command.
 */
namespace TimeLapseController.Services.TimeLapseController.Models.Commands;

using MicroscopeCommon.Models.Commands;
using System.Threading;

internal class ContinueFromPauseCommand : BaseCommand<TimeLapseController>
{
    public override IResponse Apply(TimeLapseController source, CancellationToken ct)
    {
        string? errorReason = source.ContinueFromPauseAfterPositionAcquired();

        return errorReason != null
            ? new BaseResponse($"Cannot execute {this.CommandName} command: {errorReason}")
            : new BaseResponse(null!);
    }
}
