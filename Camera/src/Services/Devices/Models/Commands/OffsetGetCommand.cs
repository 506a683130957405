/*
 * Returns the AOI offsets last cached by CameraDevice.Update, not a fresh read from the driver, so
 * they lag until the next update.
 */
using System.Threading;
using Camera.Services.Devices;
using Camera.Services.Devices.Models;
using Camera.Services.Devices.Models.Commands;
using MicroscopeCommon.Models.Commands;

namespace Camera.Services.Devices.Models.Commands
{
    class OffsetGetCommand : BaseCommand<CameraDevice>
    {
        #region Overrides

        #region Overrides of BaseCommand<CameraDevice>

        public override IResponse Apply(CameraDevice source, CancellationToken ct)
        {
            return new OffsetGetResponse(source.AOIOffsetX,source.AOIOffsetY);
        }
        #endregion

        #endregion
    }
}
