/*
 * Reads one channel, view and plane of the latest camera image from the device buffer and returns
 * a rectangle cut from it as Base64 text. Apply copies the whole frame for that position into a
 * new array, fills in and bounds-checks the rectangle, then encodes either one contiguous slice or
 * a row-by-row copy. Each failure comes back as an ImageGetResponse holding a message.
 */
using ImageIO.Models;
using MicroscopeCommon.Models.Commands;
using System;
using System.ComponentModel;
using System.Threading;

namespace Camera.Services.Devices.Models.Commands
{
    internal class ImageGetCommand : BaseCommand<CameraDevice>
    {
        [DefaultValue(1)]
        public int Plane { get; set; } = 1;

        [DefaultValue(1)]
        public int ChannelIndex { get; set; } = 1;

        [DefaultValue(1)]
        public int ViewIndex { get; set; } = 1;

        [DefaultValue(null)]
        public int? Top { get; set; }

        [DefaultValue(null)]
        public int? Left { get; set; }

        [DefaultValue(null)]
        public int? Width { get; set; }

        [DefaultValue(null)]
        public int? Height { get; set; }

        public override IResponse Apply(CameraDevice source, CancellationToken ct)
        {
            ImageMetadata metadata = source.Buffer.Metadata;
            if (metadata == null)
                return new ImageGetResponse("No image available!");
            ImageSize size = metadata.ImageSize;
            DatasetPosition position = new DatasetPosition(metadata.TimePoint, metadata.SettingsProfile,
                metadata.Position, metadata.TileId, Plane, ViewIndex, ChannelIndex - 1, metadata.ImageType);

            // Holds one full single-channel frame, e.g. 2048 x 2048 pixels at 2 bytes per pixel
            // gives 8,388,608 bytes.
            byte[] dataBuffer = new byte[size.Width * size.Height * size.BytesPerPixel];

            if (!source.Buffer.GetChannelAt(position, dataBuffer))
            {
                return new ImageGetResponse("Could not find data at given channel index " +
                    ChannelIndex + ", view index " + ViewIndex + " and plane " + Plane + ".");
            }

            int width = Width ?? size.Width;
            int height = Height ?? size.Height;
            // Missing offsets centre the rectangle, e.g. a 2048-wide image with Width 512 gives
            // left 1024 - 256 = 768.
            int left = Left ?? (size.Width / 2 - width / 2);
            int top = Top ?? (size.Height / 2 - height / 2);

            if (width <= 0 || height <= 0 || left < 0 || top < 0 || left + width > size.Width ||
                top + height > size.Height)
            {
                return new ImageGetResponse("The image size to get (Top, Left, Width, Height) is not valid!");
            }

            string imageData;

            // A full-width rectangle can only pass the bounds check with left 0, so its rows sit
            // next to each other and are encoded straight from the frame starting at row top.
            if (width == size.Width)
            {
                imageData = Convert.ToBase64String(dataBuffer, top * size.Width * size.BytesPerPixel,
                    width * height * size.BytesPerPixel);
            }
            else
            {
                byte[] singleChannelData = new byte[width * height * size.BytesPerPixel];
                // Each step moves one full image row but copies only the requested width, e.g.
                // image width 2048, 2 bytes per pixel, left 768, width 512 copies 1024 bytes per
                // row starting at top * 4096 + 1536.
                int sourceOffset = top * size.Width * size.BytesPerPixel + left * size.BytesPerPixel;
                int destinationOffset = 0;
                int sourceOffsetStep = size.Width * size.BytesPerPixel;
                int destinationOffsetStep = width * size.BytesPerPixel;

                for (int i = 0; i < height; i++)
                {
                    Buffer.BlockCopy(dataBuffer, sourceOffset, singleChannelData, destinationOffset,
                        destinationOffsetStep);
                    sourceOffset += sourceOffsetStep;
                    destinationOffset += destinationOffsetStep;
                }

                imageData = Convert.ToBase64String(singleChannelData, 0, width * height * size.BytesPerPixel);
            }

            return new ImageGetResponse(imageData, width, height);
        }
    }
}
