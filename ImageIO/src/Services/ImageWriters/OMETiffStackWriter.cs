/*
 * Writes 16-bit image stacks as OME-TIFF, one multi-page file per channel and view, with the
 * OME-XML built by OMEXmlWriter. InitializeWriting resolves folder and file names from placeholder
 * templates and the metadata. WriteImage appends each incoming plane to the file for its channel,
 * opening that file on first use. FinalizeWriting closes every open file, saves the XML and resets
 * the state so the instance can be initialized again. Writing goes through the native Jetraw
 * library or through BitMiracle LibTiff with LZW, ZIP or no compression, as the compression string
 * selects, and Jetraw availability is checked once for all instances by InitializeJetraw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using BitMiracle.LibTiff.Classic;
using ImageIO.Models;
using ImageIO.Services.ImageWriters.Utilities;
using SoftwareCommon.Utilities;

namespace ImageIO.Services.ImageWriters
{
	public class OMETiffStackWriter : IImageWriter
	{
		public const string MaxProjectionSuffix = "_maxZ";
		public const string PhotomanipulationSettingsPlaceholderValue = "Photomanipulation";

		/// <summary>
		/// Shared by all instances; set by InitializeJetraw, and a null error means Jetraw is
		/// usable. Until then Jetraw counts as not installed.
		/// </summary>
		private static string _jetrawDevice;
		private static string _jetrawError = "Jetraw compression is not installed.";

		private bool _initialized;
		/// <summary>
		/// Output file path per channel index, in the same order as _channelNames.
		/// </summary>
		private List<string> _channelPaths = new List<string>();
		/// <summary>
		/// Open files keyed by channel index; index -1 is the placeholder empty image.
		/// </summary>
		private readonly Dictionary<int, Tiff> _channelBitMiracleTiffFiles = new Dictionary<int, Tiff>();
		private readonly Dictionary<int, IntPtr> _channelJetrawTiffFiles = new Dictionary<int, IntPtr>();
		private string _file;
		private string _compression;
		private int _width;
		private int _height;
		private int _planes;
		private int _bytesPerPixel;
		private int _views;
		private List<string> _channelNames;
		/// <summary>
		/// Planes written so far per channel; the value after increment is the 1-based plane
		/// number.
		/// </summary>
		private readonly List<int> _channelImageCount = new List<int>();
		private readonly OMEXmlWriter _omeXmlWriter = new OMEXmlWriter();

		public string InitializeWriting(string path, string directory, string file, string compression, ImageMetadata metadata)
		{
			// Checked before the initialized flag, so a rejected call leaves the writer untouched.
			if (metadata.ImageSize.BytesPerPixel != 2)
				return "Tiff image writer supports only 16 bit images.";
			if (_initialized)
				throw new Exception("Image writer is already initialized.");

			var channelNames = new List<string>();
			var channelColors = new List<ImageColor>();
			// Names and colors are expanded per view so that both lists share one index, channel
			// times view count plus view. E.g. channels A and B with two views give A_View1,
			// A_View2, B_View1, B_View2.
			for (var i = 0; i < metadata.ChannelNames.Count; i++)
			{

				if (metadata.ImageSize.Views == 1)
					channelNames.Add(metadata.ChannelNames[i]);
				else
				{
					for (int v = 0; v < metadata.ImageSize.Views; ++v)
						channelNames.Add($"{metadata.ChannelNames[i]}_View{v+1}");
				}

				for (int v = 0; v < metadata.ImageSize.Views; ++v)
					channelColors.Add(metadata.ChannelColors[i]);
			}

			_file = file;
			_compression = compression;
			_width = metadata.ImageSize.Width;
			_height = metadata.ImageSize.Height;
			_planes = metadata.ImageSize.Planes;
			_views = metadata.ImageSize.Views;
			_bytesPerPixel = metadata.ImageSize.BytesPerPixel;
			_channelNames = channelNames;
			var position = metadata.Position;
			
			var settingsName = metadata.SettingsProfile;
			// Photomanipulation output uses a fixed settings name instead of the profile name.
			if (metadata.ImageType == ImageType.Photomanipulation)
				settingsName = PhotomanipulationSettingsPlaceholderValue;

			// [P] becomes the position name and [S] the settings name; max projections get their
			// own folder with the _maxZ suffix.
			var subDirectory = directory.Replace("[P]", position).Replace("[S]", settingsName);
			if (metadata.ImageType == ImageType.MaximumProjectionZ)
				subDirectory += MaxProjectionSuffix;

			var folder = Path.Combine(path, subDirectory);
			var fileNames = new List<string>();
			foreach (var channelName in _channelNames)
			{
				// [T] becomes the time point count padded to four digits, e.g. 12 gives 0012, and
				// [CH] becomes the channel name.
				var f = _file.Replace("[T]", metadata.ImageSize.TimePoints.ToString("0000")).Replace("[CH]", channelName) + ".tif";
				// Only tiled acquisitions get a tile prefix. E.g. a 3 by 2 grid with tile (2, 2)
				// gives (2 - 1) * 3 + 2 = 5, so the name starts with tile005_.
				if (metadata.ImageSize.Tiles.Item1 != 1 || metadata.ImageSize.Tiles.Item2 != 1)
				{
					var index = (metadata.TileId.Item2 - 1) * metadata.ImageSize.Tiles.Item1 + metadata.TileId.Item1; // start from top-left going right
					f = $"tile{index:000}_" + f;
				}
				fileNames.Add(f);

				var filePath = Path.Combine(folder, f);
				_channelPaths.Add(filePath);
			}

			var error = _omeXmlWriter.Initialize(path, subDirectory, metadata, channelNames, channelColors, fileNames);
			if (error != null)
				return error;

			// When the OME layout needs a placeholder image, it is written into the folder before
			// any channel file.
			if (_omeXmlWriter.NeedEmptyImage)
			{
				error = WriteEmptyImage(folder);
				if (error != null)
					return error;
			}

			// Counters are added only after every step that can fail, so a failed call leaves
			// _initialized false.
			for (int i = 0; i < _channelNames.Count; i++)
				_channelImageCount.Add(0);

			_initialized = true;
			return null;
		}

		public string WriteImage(byte[] image, DatasetPosition datasetPosition, int length)
		{
			if (!_initialized)
				throw new Exception("Image writer not initialized.");

			// Maps the 0-based channel and 1-based view to the list index; e.g. with two views,
			// channel 1 view 2 gives 1 * 2 + 1 = 3.
			var channelIndex = datasetPosition.Channel.Value * _views + (datasetPosition.View - 1);
			if (channelIndex > _channelNames.Count - 1)
				throw new ArgumentException("Channel index cannot be larger than number of channels.", "channelIndex");
			// length must equal exactly one plane; the array may be larger but not smaller.
			if (length != _width * _height * _bytesPerPixel)
				throw new ArgumentException("Image data does not contain current number of bytes.", "image");
			if (image.Length < length)
				throw new ArgumentException("Image data contains less than expected number of bytes.", "image");

			_channelImageCount[channelIndex]++;
			var filePath = _channelPaths[channelIndex];
			return WriteImage(image, channelIndex, length, _width, _height, _channelImageCount[channelIndex], _planes, filePath);
		}

		public string FinalizeWriting()
		{
			if (!_initialized)
				throw new Exception("Image writer not initialized.");

			// Handles were opened by the matching compression branch in WriteImage, so only the
			// dictionary for that branch holds entries.
			if (_compression == "Jetraw")
			{
				foreach (var tiffFile in _channelJetrawTiffFiles.Values)
				{
					// Copied to a local because the native close takes the handle by ref, and a
					// foreach variable cannot be passed that way.
					var handle = tiffFile;
					JetrawTiff.jetraw_tiff_close(ref handle);
				}
			}
			else
			{
				foreach (var tiffFile in _channelBitMiracleTiffFiles.Values)
				{
					tiffFile.Close();
					tiffFile.Dispose();
				}
			}

			var error = _omeXmlWriter.SaveXml();
			if (error != null)
				return error;

			// Clearing lets the same instance be initialized again for a new run.
			_channelPaths.Clear();
			_channelBitMiracleTiffFiles.Clear();
			_channelJetrawTiffFiles.Clear();
			_channelImageCount.Clear();
			_initialized = false;
			return null;
		}

		public string ValidateDirectory(string directory, string file)
		{
			// Each position and settings profile gets its own folder, and channels are told apart
			// by file name instead.
			if (!directory.Contains("[P]"))
				return "Directory name must contain position name, add '[P]' string.";
			if (!directory.Contains("[S]"))
				return "Directory name must contain settings name, add '[S]' string.";
			if (directory.Contains("[CH]"))
				return "Directory name must not contain channel name, remove '[CH]' string.";
			if (!Validation.IsValidFileName(directory))
				return "Directory name cannot contain invalid characters.";

			return null;
		}

		public string ValidateFile(string file, string directory)
		{
			// One file per channel and time point holds all planes, so [Z] must not appear.
			if (!file.Contains("[CH]"))
				return "File name must contain channel name, add '[CH]' string.";
			if (!file.Contains("[T]"))
				return "File name must contain time pont, add '[T]' string.";
			if (file.Contains("[Z]"))
				return "File name must not contain plane, remove '[Z]' string.";
			if (!Validation.IsValidFileName(file))
				return "File name cannot contain invalid characters.";

			return null;
		}

		public string ValidateCompression(string compression)
		{
			if (compression == "LZW")
				return null;
			if (compression == "ZIP")
				return null;
			if (compression == "None")
				return null;
			// Jetraw is accepted only when InitializeJetraw left no error.
			if (compression == "Jetraw")
				return _jetrawError;

			return "Compression '" + compression + "' is not supported. Valid value is 'None', 'ZIP' or 'LZW'.";
		}

		public string ValidateProject(bool project)
		{
			// This format accepts both plain and projected output.
			return null;
		}

		/// <summary>
		/// Each check runs only if every earlier one passed. _jetrawError stays null only when
		/// Jetraw is enabled, a key and a device are given, both native libraries bind, the license
		/// is accepted and the library initializes. A trial preparation of a zeroed 512 x 512
		/// 16-bit image then checks that calibration exists for the given device identifier.
		/// </summary>
		public static void InitializeJetraw(bool jetrawEnable, string jetrawDevice, string jetrawLicenseKey)
		{
			_jetrawDevice = jetrawDevice;

			_jetrawError = null;
			if (!jetrawEnable || jetrawLicenseKey == null || jetrawDevice == null || !Dpcore.LibraryInstalled() || !JetrawTiff.LibraryInstalled())
				_jetrawError = "Jetraw compression is not installed.";

			if (_jetrawError == null)
				Dpcore.dpcore_init();

			if (_jetrawError == null && JetrawTiff.jetraw_tiff_set_license(jetrawLicenseKey) != 0)
				_jetrawError = "Jetraw license key is not valid.";

			if (_jetrawError == null && JetrawTiff.jetraw_tiff_init() != 0)
				_jetrawError = "Could not initialize Jetraw compression.";

			if (_jetrawError == null)
			{
				const int iWidth = 512;
				const int iHeight = 512;
				var imageDataHandle = IntPtr.Zero;
				try
				{
					// Two bytes per pixel, while dpcore_prepare_image below takes the size in
					// pixels, not bytes.
					imageDataHandle = Marshal.AllocHGlobal(2 * iWidth * iHeight);

					for (var i = 0; i < 2 * iWidth * iHeight; i++)
						Marshal.WriteByte(imageDataHandle, i, 0);

					if (Dpcore.dpcore_prepare_image(imageDataHandle, iWidth * iHeight, _jetrawDevice, 1.0f) != 0)
						_jetrawError = "Camera calibration not installed.";
				}
				finally
				{
					// Freed even when the native call throws; FreeHGlobal ignores IntPtr.Zero if
					// allocation itself failed.
					Marshal.FreeHGlobal(imageDataHandle);
				}
			}
		}

		/// <summary>
		/// Writes a 1 x 1 image of zeros as empty.tif and skips it if the file already exists.
		/// Channel index -1 keeps it out of the OME metadata lookup and gives it its own handle
		/// slot.
		/// </summary>
		private string WriteEmptyImage(string directory)
		{
			var filePath = Path.Combine(directory, "empty.tif");

			if (File.Exists(filePath))
				return null;

			var image = new byte[_bytesPerPixel];
			return WriteImage(image, -1, image.Length, 1, 1, 1, 1, filePath);
		}

		/// <summary>
		/// Appends one plane to the file for channelIndex, opening that file on the first call for
		/// the index, and returns null on success or an error message.
		/// </summary>
		private unsafe string WriteImage(byte[] image, int channelIndex, int length, int width, int height, int plane, int planeCount, string filePath)
		{
			if (_compression == "Jetraw")
			{
				IntPtr tiffFile;
				if (!_channelJetrawTiffFiles.TryGetValue(channelIndex, out tiffFile))
				{
					tiffFile = IntPtr.Zero;
					try
					{
						Directory.CreateDirectory(Path.GetDirectoryName(filePath)); // throws an exception if fails
					}
					catch
					{
						return "Could not write image. Could not create directory for '" + filePath + "'.";
					}
					var omeXml = "";
					// With Jetraw the OME-XML is given once, when the file is opened; the empty
					// image gets an empty description.
					if (channelIndex != -1) 
						omeXml = _omeXmlWriter.GetTiffMetadataString(channelIndex);
					if (JetrawTiff.jetraw_tiff_open(filePath, width, height, omeXml, ref tiffFile, "w") != 0)
						return "Could not open file '" + filePath + "' for writing.";
					_channelJetrawTiffFiles[channelIndex] = tiffFile;
				}

				// The array is pinned so both native calls can use its address.
				fixed (byte* bufferHandle = image)
				{
					var p = (IntPtr) bufferHandle;
					if (Dpcore.dpcore_prepare_image(p, width * height, _jetrawDevice, 1.0f) != 0)
						return "Could not prepare image for '" + filePath + "'.";
					if (JetrawTiff.jetraw_tiff_append(tiffFile, p) != 0)
						return "Could not write image to '" + filePath + "'.";
				}
			}
			else
			{
				Tiff tiffFile;
				if (!_channelBitMiracleTiffFiles.TryGetValue(channelIndex, out tiffFile))
				{
					try
					{
						Directory.CreateDirectory(Path.GetDirectoryName(filePath)); // throws an exception if fails
					}
					catch
					{
						return "Could not write image. Could not create directory for '" + filePath + "'.";
					}
					tiffFile = Tiff.Open(filePath, "w8");
					if (tiffFile == null)
						return "Could not open file '" + filePath + "' for writing.";
					_channelBitMiracleTiffFiles[channelIndex] = tiffFile;
				}

				byte[] omeXml = null;
				// With LibTiff the OME-XML goes only into the description of the first page.
				if (plane == 1 && channelIndex != -1) 
					omeXml = _omeXmlWriter.GetTiffMetadataBytes(channelIndex);

				// Every page repeats all tags because each WriteDirectory starts a new directory.
				tiffFile.SetField(TiffTag.IMAGEWIDTH, width);
				tiffFile.SetField(TiffTag.IMAGELENGTH, height);
				tiffFile.SetField(TiffTag.SAMPLESPERPIXEL, 1);
				tiffFile.SetField(TiffTag.BITSPERSAMPLE, _bytesPerPixel * 8);
				tiffFile.SetField(TiffTag.ORIENTATION, Orientation.TOPLEFT);
				// One strip holds all rows, so the whole plane is written by the single
				// WriteEncodedStrip call below.
				tiffFile.SetField(TiffTag.ROWSPERSTRIP, height);
				tiffFile.SetField(TiffTag.XRESOLUTION, 96.0);
				tiffFile.SetField(TiffTag.YRESOLUTION, 96.0);
				tiffFile.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
				tiffFile.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
				tiffFile.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
				if (_compression == "ZIP")
					tiffFile.SetField(TiffTag.COMPRESSION, Compression.ADOBE_DEFLATE);
				else if (_compression == "LZW")
					tiffFile.SetField(TiffTag.COMPRESSION, Compression.LZW);
				else
					tiffFile.SetField(TiffTag.COMPRESSION, Compression.NONE);
				tiffFile.SetField(TiffTag.FILLORDER, FillOrder.MSB2LSB);
				tiffFile.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
				// Zero-based page index and total page count, e.g. plane 3 of a 50-plane stack
				// gives (2, 50); Convert.ToUInt16 throws OverflowException above 65535.
				tiffFile.SetField(TiffTag.PAGENUMBER, Convert.ToUInt16(plane - 1), Convert.ToUInt16(planeCount));

				if (omeXml != null)
					tiffFile.SetField(TiffTag.IMAGEDESCRIPTION, omeXml);

				tiffFile.WriteEncodedStrip(0, image, length);
				// Finishes this page; the next call adds another page to the same file.
				tiffFile.WriteDirectory();
			}

			return null;
		}
	}
}
