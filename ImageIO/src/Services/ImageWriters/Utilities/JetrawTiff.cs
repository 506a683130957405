/*
 * Declares P/Invoke entry points of the native jetraw_tiff.dll for licensing, initializing,
 * opening, appending planes to and closing Jetraw TIFF files, plus a binding check. Callers treat
 * any nonzero return as failure.
 */
using System;
using System.Runtime.InteropServices;

namespace ImageIO.Services.ImageWriters.Utilities
{
	internal static class JetrawTiff // Jetraw lossless compression support library
	{
		[DllImport("jetraw_tiff.dll")]
		public static extern int jetraw_tiff_init();

		[DllImport("jetraw_tiff.dll")]
		public static extern int jetraw_tiff_set_license(
			[MarshalAs(UnmanagedType.LPStr)]
			string key
			);

		/// <summary>
		/// The path is marshaled as UTF-16 while the description and mode are narrow strings; the
		/// handle is filled in on success.
		/// </summary>
		[DllImport("jetraw_tiff.dll")]
		public static extern int jetraw_tiff_open(
			[MarshalAs(UnmanagedType.LPWStr)]
			string tiff_path,
			int aoi_width,
			int aoi_height,
			[MarshalAs(UnmanagedType.LPStr)]
			string tiff_description,
			ref IntPtr handle,
			[MarshalAs(UnmanagedType.LPStr)]
			string mode
			);

		[DllImport("jetraw_tiff.dll")]
		public static extern int jetraw_tiff_append(
			IntPtr handle,
			IntPtr img_buffer
			);

		[DllImport("jetraw_tiff.dll")]
		public static extern int jetraw_tiff_close(
			ref IntPtr handle
			);

		/// <summary>
		/// Prelinks every declared method at once and returns false on any failure.
		/// </summary>
		public static bool LibraryInstalled()
		{
			try
			{
				// Force load native methods to avoid throwing exceptions in mid tiff writing
				Marshal.PrelinkAll(typeof(JetrawTiff));
				return true;
			}
			catch
			{
				return false;
			}
		}
	}
}
