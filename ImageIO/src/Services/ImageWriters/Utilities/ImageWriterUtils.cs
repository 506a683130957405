/*
 * Maps user-facing format names to writer types and creates a new writer for each request,
 * returning null for a null or unknown name.
 */
using System;
using System.Collections.Generic;

namespace ImageIO.Services.ImageWriters.Utilities
{
	public static class ImageWriterUtils
	{
		private static readonly Dictionary<string, Type> ImageWriters = new Dictionary<string, Type>
		{
			{"OME-TIFF Stack", typeof (OMETiffStackWriter)},
		};

		public static IImageWriter GetWriter(string format)
		{
			if (format == null)
				return null;

			Type t;
			if (ImageWriters.TryGetValue(format, out t))
				return (IImageWriter)Activator.CreateInstance(t);

			return null;
		}
	}
}
