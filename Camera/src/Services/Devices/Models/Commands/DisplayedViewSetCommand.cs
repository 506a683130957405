/*
 * Switches the selected image display to another view of its dataset. The requested number must
 * lie between 1 and the device's configured Views. An out-of-range value, for example 2 when Views
 * is 1, returns an error response. Having no selected display throws instead. Otherwise the
 * display's position is replaced with a copy carrying the new view.
 */
using System;
using System.Threading;
using Camera.Services.Devices;
using Camera.Services.Devices.Models;
using Camera.Services.Devices.Models.Commands;
using ImageViewer.Models;
using MicroscopeCommon.Models.Commands;
using Newtonsoft.Json;

namespace Camera.Services.Devices.Models.Commands
{
    class DisplayedViewSetCommand : BaseCommand<CameraDevice>
    {
        #region Properties

        [JsonRequired]
        public int View { get; set; }

        #endregion

        #region Overrides

        #region Overrides of BaseCommand<CameraDevice>

        public override IResponse Apply(CameraDevice source, CancellationToken ct)
        {
            if (View < 1 || View > source.DeviceSettings.Views)
                return new BaseResponse(
                        string.Format("View is not valid, should be between 1 and {0}.", source.DeviceSettings.Views));

            var display = source.ImageViewer.SelectedDisplay;
            if (display == null) throw new Exception("Selected display doesn't exist");

            display.DatasetPosition = display.DatasetPosition.SetView(View);

            return new BaseResponse();
        }
        #endregion

        #endregion
    }
}
