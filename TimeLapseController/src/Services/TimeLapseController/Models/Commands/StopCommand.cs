/*
 * Calls Stop and always replies with a null error message, because Stop returns no outcome to
 * report.
 */
using System.Threading;
using MicroscopeCommon.Models.Commands;

namespace TimeLapseController.Services.TimeLapseController.Models.Commands;

internal class StopCommand : BaseCommand<TimeLapseController>
{
    public override IResponse Apply(TimeLapseController source, CancellationToken ct)
    {
        source.Stop();
        return new BaseResponse(null);
    }
}
