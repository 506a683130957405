/*
 * Reports a camera's current X and Y offsets as two required JSON integers; it has only a success
 * constructor, so it cannot carry an error message.
 */
using MicroscopeCommon.Models.Commands;
using Newtonsoft.Json;

namespace Camera.Services.Devices.Models.Commands
{
    internal class OffsetGetResponse : BaseResponse
    {
        #region Constructors

        public OffsetGetResponse(int offsetX, int offsetY)
            : base(null)
        {
            OffsetX = offsetX;
            OffsetY = offsetY;
        }

        #endregion Constructors

        #region Properties

        [JsonRequired]
        public int OffsetX { get; }

        [JsonRequired]
        public int OffsetY { get; }

        #endregion Properties
    }
}
