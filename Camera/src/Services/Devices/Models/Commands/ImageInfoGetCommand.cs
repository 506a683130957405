/*
 * Reports the metadata of the last acquisition set up in the buffer, plus the objective's
 * numerical aperture. Before any acquisition, it returns a message response instead.
 */
using System.Threading;
using MicroscopeCommon.Models.Commands;

namespace Camera.Services.Devices.Models.Commands
{
    class ImageInfoGetCommand:BaseCommand<CameraDevice>
    {
        #region Overrides

        public override IResponse Apply(CameraDevice source, CancellationToken ct)
        {
            if (source.Buffer.Metadata == null)
                return new ImageInfoGetResponse("No image available!");
            return new ImageInfoGetResponse(source.Buffer.Metadata, source.ObjectiveSettings.NumericalAperture);
        }
        #endregion
    }
}
