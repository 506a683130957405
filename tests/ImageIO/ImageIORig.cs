using System;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;

namespace MicroscopeTests
{
    /// <summary>
    /// Builds the metadata of a small 16-bit stack at position "P1" with settings "S1", and writes
    /// frames into an ImageBuffer the way a camera driver does.
    /// </summary>
    internal static class ImageIORig
    {
        public const int Width = 16;
        public const int Height = 8;

        public static ImageMetadata Metadata(int timePoint, int planes, int views, params string[] channelNames)
        {
            var colors = new[] { ImageColor.Green, ImageColor.Red, ImageColor.Blue };
            return new ImageMetadata(timePoint, "S1", "P1", Tuple.Create(1, 1), 10.0 * (timePoint - 1), 10.0,
                0.325, 0.325, 2.5, Tuple.Create(100.0, 200.0, 300.0), 1,
                new ImageSize(Width, Height, timePoint, planes, channelNames.Length, views, Tuple.Create(1, 1), 2),
                new ReadOnlyCollection<string>(channelNames),
                new ReadOnlyCollection<ImageColor>(colors[..channelNames.Length]),
                ImageType.Raw, "Company", "Software", new Version(1, 2, 3));
        }

        /// <summary>
        /// A frame whose pixels depend on every coordinate and vary across planes non-monotonically.
        /// </summary>
        public static ushort[] Frame(int timePoint, int channel, int view, int plane)
        {
            var frame = new ushort[Width * Height];
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                    frame[y * Width + x] = (ushort)(1000 * timePoint + 300 * channel + 100 * view + (3 * x + 5 * y + 7 * plane) % 11 * 7);
            return frame;
        }

        /// <summary>
        /// Writes one frame of a channel (0-based) and view (1-based); the buffer numbers the planes.
        /// </summary>
        public static void Write(ImageBuffer buffer, int channel, int view, ushort[] frame)
        {
            var handle = GCHandle.Alloc(frame, GCHandleType.Pinned);
            try
            {
                buffer.WriteImage(channel, view - 1, handle.AddrOfPinnedObject(), Width * 2);
            }
            finally
            {
                handle.Free();
            }
        }

        public static ushort[] ToPixels(byte[] data)
        {
            var pixels = new ushort[Width * Height];
            Buffer.BlockCopy(data, 0, pixels, 0, pixels.Length * 2);
            return pixels;
        }
    }
}
