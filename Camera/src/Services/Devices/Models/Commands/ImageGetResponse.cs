/*
 * Carries the result of ImageGetCommand: either Base64 pixel data with its width and height, or an
 * error message with the data left null.
 */
using MicroscopeCommon.Models.Commands;
using Newtonsoft.Json;

namespace Camera.Services.Devices.Models.Commands
{
    internal class ImageGetResponse : BaseResponse
    {
        #region Constructors

        public ImageGetResponse(string imageData, int width, int height)
            : base(null)
        {
            ImageData = imageData;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Width and Height stay 0 here and are still serialized, while ImageData stays null, which
        /// its AllowNull setting accepts.
        /// </summary>
        public ImageGetResponse(string errorMessage)
            : base(errorMessage)
        {
        }

        #endregion Constructors

        #region Properties

        [JsonRequired]
        public int Width { get; }

        [JsonRequired]
        public int Height { get; }

        [JsonProperty(Required = Required.AllowNull)]
        public string ImageData { get; }

        #endregion Properties
    }
}
