/*
 * Copies an image's metadata into a JSON response: its width, height, plane, channel and view
 * counts, position, settings profile, time point and voxel sizes. The numerical aperture is
 * supplied by the caller rather than read from the metadata. The message constructor carries only
 * an error, leaving the counts and aperture at 0 and the nullable values null.
 */
using ImageIO.Models;
using MicroscopeCommon.Models.Commands;
using Newtonsoft.Json;

namespace Camera.Services.Devices.Models.Commands
{
    internal class ImageInfoGetResponse : BaseResponse
    {
        #region Constructors

        /// <summary>
        /// metadata must not be null, since both it and its ImageSize are dereferenced directly;
        /// without an image, the message constructor is the alternative.
        /// </summary>
        public ImageInfoGetResponse(ImageMetadata metadata, double numericalAperture)
            : base(null)
        {
            ImageSize size = metadata.ImageSize;
            Width = size.Width;
            Height = size.Height;
            Planes = size.Planes;
            Channels = size.Channels;
            Views = size.Views;
            Position = metadata.Position;
            Settings = metadata.SettingsProfile;
            TimePoint = metadata.TimePoint;
            VoxelX = metadata.VoxelXSize;
            VoxelY = metadata.VoxelYSize;
            VoxelZ = metadata.VoxelZSize;
            NumericalAperture = numericalAperture;
        }

        public ImageInfoGetResponse(string errorMessage)
            : base(errorMessage)
        {
        }

        #endregion Constructors

        #region Properties

        [JsonRequired]
        public int Width { get; }

        [JsonRequired]
        public int Height { get; }

        [JsonRequired]
        public int Planes { get; }

        [JsonRequired]
        public int Channels { get; }

        [JsonRequired]
        public int Views { get; }

        [JsonProperty(Required = Required.AllowNull)]
        public string Position { get; }

        [JsonProperty(Required = Required.AllowNull)]
        public string Settings { get; }

        /// <summary>
        /// Required.AllowNull requires the key to be present but allows a null value, so the error
        /// response, TimePoint and the voxel sizes may serialize as null.
        /// </summary>
        [JsonProperty(Required = Required.AllowNull)]
        public int? TimePoint { get; }

        [JsonProperty(Required = Required.AllowNull)]
        public double? VoxelX { get; }

        [JsonProperty(Required = Required.AllowNull)]
        public double? VoxelY { get; }

        [JsonProperty(Required = Required.AllowNull)]
        public double? VoxelZ { get; }

        /// <summary>
        /// Required and non-nullable, so an error response still serializes it, as 0.
        /// </summary>
        [JsonRequired]
        public double NumericalAperture { get; }

        #endregion Properties
    }
}
