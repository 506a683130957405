/*
 * Calls Start on the controller and passes its return value to the response as the error message;
 * the cancellation token is unused.
 */
using System.Threading;
using MicroscopeCommon.Models.Commands;

namespace TimeLapseController.Services.TimeLapseController.Models.Commands;

internal class StartCommand : BaseCommand<TimeLapseController>
{
    public override IResponse Apply(TimeLapseController source, CancellationToken ct)
    {
        return new BaseResponse(source.Start());
    }
}
