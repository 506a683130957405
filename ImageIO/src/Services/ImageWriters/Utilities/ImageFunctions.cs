/*
 * Builds a running per-pixel maximum over 16-bit images, used for the Z maximum projection.
 */
using System;

namespace ImageIO.Services.ImageWriters.Utilities
{
	internal static class ImageFunctions
	{
		/// <summary>
		/// Reads both arrays as ushort pixels in native byte order and keeps the larger value in
		/// maxProjection, which must hold at least width * height pixels.
		/// </summary>
		public static unsafe void MaxProjectImage(byte[] maxProjection, byte[] image, int width, int height, int pixelBytes)
		{
			if (pixelBytes != 2)
				throw new ArgumentException("Argument pixelBytes must have value of 2.");

			var pixels = width * height;

			fixed (byte* maxHandle = &maxProjection[0])
			fixed (byte* imageHandle = &image[0])
			{
				var pMax = (ushort*) maxHandle;
				var pImage = (ushort*) imageHandle;
				for (int i = 0; i < pixels; ++i)
				{
					if (*pImage > *pMax)
						*pMax = *pImage;
					++pMax;
					++pImage;
				}
			}
		}
	}
}
