/*
 * Moves the camera's image offset after checking that at least 10 pixels remain in each axis, then
 * saves the offset through the device and answers with either the device result or the save error.
 */
using MicroscopeCommon.Models.Commands;
using MicroscopeCommon.Services.Devices;
using Newtonsoft.Json;
using System;
using System.Threading;

namespace Camera.Services.Devices.Models.Commands
{
    internal class OffsetSetCommand : BaseCommand<CameraDevice>
    {
        [JsonRequired]
        public int OffsetX { get; set; }

        [JsonRequired]
        public int OffsetY { get; set; }

        public override IResponse Apply(CameraDevice source, CancellationToken ct)
        {
            // Check if offsets are valid
            if (source.SensorWidth - Math.Abs(OffsetX) < 10 || source.SensorHeight - Math.Abs(OffsetY) < 10)
            {
                return new BaseResponse("Offsets are not valid, resulting image size would be smaller than 10px.");
            }

            DeviceTaskResult result = source.OffsetSet(OffsetX, OffsetY);

            // Save offset to config
            string saveSetReturnstring = source.SaveCameraOffset();

            // A non-null string means the save failed; the offset has already been sent to the
            // device, and its result is not returned.
            if (saveSetReturnstring != null)
            {
                return new BaseResponse("Could not save camera offset. " + saveSetReturnstring);
            }

            return new BaseResponse(result);
        }
    }
}
