using System.Threading;
using MicroscopeCommon.Models.Commands;

namespace TimeLapseController.Services.TimeLapseController.Models.Commands;

internal class StopCommand : BaseCommand<global::TimeLapseController.Services.TimeLapseController.Models.TimeLapseController>
{
    public override IResponse Apply(global::TimeLapseController.Services.TimeLapseController.Models.TimeLapseController source, CancellationToken ct)
    {
        // Stop gives no result here, so the response is always built with null.
        source.Stop();
        return new BaseResponse(null);
    }
}
