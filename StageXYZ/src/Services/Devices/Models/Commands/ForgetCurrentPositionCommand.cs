/*
 * Calls the device's ForgetCurrentPosition and replies with a null-message response; an exception
 * from that call is not caught here and leaves Apply.
 */
using MicroscopeCommon.Models.Commands;
using System.Threading;

namespace StageXYZ.Services.Devices.Models.Commands
{
    #region Models.Commands.Task

    internal class ForgetCurrentPositionCommand : BaseCommand<StageXYZDevice>
    {
        public override IResponse Apply(StageXYZDevice source, CancellationToken ct)
        {
            source.ForgetCurrentPosition();
            return new BaseResponse((string)null);
        }
    }

    #endregion
}
