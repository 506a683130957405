/*
 * Declares P/Invoke entry points of the native dpcore.dll, used to prepare images for Jetraw
 * compression, plus a check that the DLL and all its entry points can be bound.
 */
using System;
using System.Runtime.InteropServices;

namespace ImageIO.Services.ImageWriters.Utilities
{
	internal static class Dpcore // Jetraw lossless compression support library
	{
		[DllImport("dpcore.dll")]
		public static extern int dpcore_init();

		[DllImport("dpcore.dll")]
		public static extern int dpcore_load_parameters(
			[MarshalAs(UnmanagedType.LPWStr)]
			string file_path
			);

		/// <summary>
		/// Callers pass imgsize as a pixel count and identifier as the device string given to
		/// InitializeJetraw.
		/// </summary>
		[DllImport("dpcore.dll")]
		public static extern int dpcore_prepare_image(
			IntPtr imgbuf,
			int imgsize,
			[MarshalAs(UnmanagedType.LPStr)]
			string identifier,
			float error_bound = 1.0f
			);

		[DllImport("dpcore.dll")]
		public static extern int dpcore_embed_meta(
			IntPtr imgbuf,
			int imgsize,
			[MarshalAs(UnmanagedType.LPStr)]
			string identifier
			);

		/// <summary>
		/// Returns false when binding any declared method fails, so Jetraw can be reported as not
		/// installed.
		/// </summary>
		public static bool LibraryInstalled()
		{
			try
			{
				// Force load native methods to avoid throwing exceptions in mid tiff writing
				Marshal.PrelinkAll(typeof(Dpcore));
				return true;
			}
			catch
			{
				return false;
			}
		}
	}
}
