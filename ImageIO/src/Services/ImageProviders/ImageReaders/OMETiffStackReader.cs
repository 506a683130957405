/*
 * Reads microscopy image stacks from an experiment directory whose subdirectories each hold an
 * OME-XML companion file and the TIFF files it lists. LoadMetadata parses a companion file into
 * per-time-point ImageMetadata, a map from channel keys to TIFF paths, and dataset positions added
 * to the shared DatasetSize. GetImageMetadata loads or reloads a companion file on demand when its
 * write time changes, and GetChannelAt and HasChannel call it first so that the maps are filled
 * before they look up a channel. All shared dictionaries are guarded by one lock object, and
 * InitializeReading must run first to set the experiment directory and clear the caches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using BitMiracle.LibTiff.Classic;
using ImageIO.Models;
using NLog;
using Color = ImageIO.Models.ImageColor;
using IO = System.IO;

namespace ImageIO.Services.ImageProviders.ImageReaders
{
	/// <summary>
	/// Positions coming in are 1-based for time point, plane and view, while the internal keys
	/// store time point and view 0-based; the channel index is used unchanged on both sides.
	/// </summary>
	public class OMETiffStackReader : IImageReader
	{
		#region Properties

		public string Name => "Cyvonex OME-TIFF Stack reader";

		#endregion

		#region Members

		private const string OmeCompanionFileName = "ome-tiff.companion.ome";
		/// <summary>
		/// Expects four comma-plus-space separated fields with the last two prefixed by V, for
		/// example "App, 123, V2.1, V1.0.0", giving software name, hardware serial, software
		/// version and format version.
		/// </summary>
		private const string CreatorNamingPattern = @"(.+?),\s(.+?),\sV([\d\.]+),\sV([\d\.]+)";
		/// <summary>
		/// Matches stage label names such as "(2,3) of 4x5", giving tile X 2, tile Y 3 and a 4 by 5
		/// tile grid.
		/// </summary>
		private const string StageLabelNamingPattern = @"\((\d+),(\d+)\) of (\d+)x(\d+)";
		/// <summary>
		/// Subdirectory names are built from this, so position "A1" and profile "GFP" give
		/// "A1_GFP".
		/// </summary>
		private const string DirectoryFormat = "[P]_[S]";
		private static readonly char[] DelimiterCharacter = { '_' };
		private static readonly Version FirstCompatibleFormatVersion = new Version(1, 0, 0);
		private static readonly Logger Log = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Set by InitializeReading and used by GetImageMetadata to locate companion files; it is
		/// null until InitializeReading runs.
		/// </summary>
		private string _experimentDirectory;

		/// <summary>
		/// The same instance is cleared on initialization, filled by LoadMetadata and handed out by
		/// GetDatasetSize.
		/// </summary>
		private readonly DatasetSize _datasetSize = new DatasetSize();
		/// <summary>
		/// Keyed by companion file path; an unchanged write time tells GetImageMetadata that
		/// reloading cannot produce the missing metadata.
		/// </summary>
		private readonly Dictionary<string, DateTime> _metadataLastWriteTime = new Dictionary<string, DateTime>();
		/// <summary>
		/// Highest SizeT found in each companion file, stored after a successful load.
		/// </summary>
		private readonly Dictionary<string, int> _metadataTimePointCount = new Dictionary<string, int>();
		/// <summary>
		/// Key is 0-based time point, settings profile, position, tile and image type.
		/// </summary>
		private readonly Dictionary<Tuple<int, string, string, Tuple<int, int>, ImageType>, ImageMetadata> _imageMetadata = new Dictionary<Tuple<int, string, string, Tuple<int, int>, ImageType>, ImageMetadata>();
		/// <summary>
		/// Key extends the metadata key with 0-based view and channel index; the value is the full
		/// TIFF path.
		/// </summary>
		private readonly Dictionary<Tuple<int, string, string, Tuple<int, int>, int, int, ImageType>, string> _imageFile = new Dictionary<Tuple<int, string, string, Tuple<int, int>, int, int, ImageType>, string>();
		/// <summary>
		/// Lazily filled list of TIFF directory offsets per file key, where entry n is the offset
		/// of plane n+1.
		/// </summary>
		private readonly Dictionary<Tuple<int, string, string, Tuple<int, int>, int, int, ImageType>, List<long>> _imageFileOffsets = new Dictionary<Tuple<int, string, string, Tuple<int, int>, int, int, ImageType>, List<long>>();
		private readonly object _objectLock = new object();

		#endregion

		#region Methods

		/// <summary>
		/// Returns null when the directory looks readable, otherwise a message; only the first
		/// subdirectory with a companion file is parsed, with storing skipped so no reader state
		/// changes.
		/// </summary>
		public string CheckCompatibility(string experimentDirectory)
		{
			try
			{
				if (!IO.Directory.Exists(experimentDirectory))
					return "Experiment directory does not exist.";

				var subDirectories = IO.Directory.GetDirectories(experimentDirectory);
				if (subDirectories.Length == 0)
					return "Experiment directory is empty.";

				var companionFiles = subDirectories
					.Select(d => IO.Path.Combine(d, OmeCompanionFileName))
					.Where(IO.File.Exists)
					.ToArray();
				if (companionFiles.Length == 0)
					return "No directory containing an ome-tiff companion file found.";

				// testing one of them loosely
				string companionFile = companionFiles[0];

				var loadResult = LoadMetadata(companionFile, skipStoring: true);
				if (loadResult != null)
					return $"Could not load metadata '{companionFile}'. {loadResult}";
			}
			catch (Exception e)
			{
				return "Could not check compatibility: " + e.Message;
			}

			return null;
		}

		/// <summary>
		/// When discoverSize is false the caches stay empty and metadata is loaded lazily through
		/// GetImageMetadata.
		/// </summary>
		public void InitializeReading(string experimentDirectory, bool discoverSize)
		{
			lock (_objectLock)
			{
				_experimentDirectory = experimentDirectory;
				_datasetSize.Clear();

				_metadataLastWriteTime.Clear();
				_metadataTimePointCount.Clear();
				_imageMetadata.Clear();
				_imageFile.Clear();
				_imageFileOffsets.Clear();

				// Loading every companion file up front fills the dataset size and records write
				// times so that later GetImageMetadata calls skip unchanged files.
				if (discoverSize)
				{
					// looping through to find out last write times
					foreach (var subDirectory in IO.Directory.GetDirectories(experimentDirectory))
					{
						var companionFile = IO.Path.Combine(subDirectory, OmeCompanionFileName);
						if (!IO.File.Exists(companionFile))
							continue;

						var loadResult = LoadMetadata(companionFile);
						if (loadResult != null)
							Log.Warn($"Could not load metadata '{companionFile}'. {loadResult}");

						// The write time is recorded even when loading failed, so a broken file is
						// not parsed again until it is modified.
						var lastWriteTime = IO.File.GetLastWriteTime(companionFile);
						// The lock is already held here; C# monitors are reentrant, so this nested
						// lock does not block.
						lock (_objectLock)
							_metadataLastWriteTime[companionFile] = lastWriteTime;
					}
				}
			}
		}

		public DatasetSize GetDatasetSize()
		{
			return _datasetSize;
		}

		public ImageMetadata GetImageMetadata(DatasetPosition datasetPosition)
		{
			// Time point is shifted to 0-based to match the keys built in LoadMetadata.
			var metadataKey = Tuple.Create(datasetPosition.TimePoint - 1, datasetPosition.SettingsProfile, datasetPosition.Position, datasetPosition.TileId, datasetPosition.ImageType);

			lock (_objectLock)
			{
				if (_imageMetadata.TryGetValue(metadataKey, out var metadata))
					return metadata;
			}

			// Add subdirectory Max_Z
			string settingsProfileName = datasetPosition.SettingsProfile;
			// Photomanipulation images live in a subdirectory named with this fixed profile name
			// instead of the caller's profile.
			if (datasetPosition.ImageType == ImageType.Photomanipulation)
				settingsProfileName = "Photomanipulation";

			// For example position "A1" with profile "GFP" yields "A1_GFP", and "A1_GFP_maxZ" for
			// a Z maximum projection.
			var subDirectory = DirectoryFormat
				.Replace("[P]", datasetPosition.Position)
				.Replace("[S]", settingsProfileName);
			if (datasetPosition.ImageType == ImageType.MaximumProjectionZ)
				subDirectory += "_maxZ";

			string companionFile = IO.Path.Combine(_experimentDirectory, subDirectory, OmeCompanionFileName);
			if (!_metadataTimePointCount.TryGetValue(companionFile, out var timePointCount))
				timePointCount = 0;
			// Comparison uses the stored SizeT of the companion file, which is 0 when the file has
			// not been loaded.
			if (timePointCount > datasetPosition.TimePoint)
				return null;

			if (!IO.File.Exists(companionFile))
				return null;

			var lastWriteTime = IO.File.GetLastWriteTime(companionFile);
			lock (_objectLock)
			{
				// If the file is unchanged since the last load, reloading would not add the key
				// that was just missed, so the lookup ends here.
				if (_metadataLastWriteTime.TryGetValue(companionFile, out var lwt) && lastWriteTime.Equals(lwt))
					return null;
			}

			// Parsing happens outside the lock; LoadMetadata takes the lock itself only when
			// storing results.
			var loadResult = LoadMetadata(companionFile);
			if (loadResult != null)
				Log.Warn($"Could not load metadata '{companionFile}'. {loadResult}");

			lock (_objectLock)
			{
				_metadataLastWriteTime[companionFile] = lastWriteTime;

				if (_imageMetadata.TryGetValue(metadataKey, out var metadata))
					return metadata;
			}

			return null;
		}

		/// <param name="channelData">size must be at least <c>PixelCount * ChannelByteCount</c></param>
		public bool GetChannelAt(DatasetPosition datasetPosition, byte[] channelData)
		{
			// to make sure the meta data is parsed
			if (GetImageMetadata(datasetPosition) == null)
				return false;

			// GetImageMetadata is called first so that a companion file that changed is reparsed
			// and _imageFile holds the key.
			string file = null;
			var offset = new List<long>();
			var key = Tuple.Create(
				datasetPosition.TimePoint - 1,
				datasetPosition.SettingsProfile,
				datasetPosition.Position,
				datasetPosition.TileId,
				datasetPosition.View - 1,
				datasetPosition.Channel.Value,
				datasetPosition.ImageType);

			lock (_objectLock)
			{
				if (!_imageFile.TryGetValue(key, out file))
					return false;
				// A copy of the cached offsets is taken so the file can be read without holding
				// the lock.
				offset = new List<long>(_imageFileOffsets[key]);
			}

			try
			{
				using (var tiff = Tiff.Open(file, "r"))
				{
					if (tiff == null)
						return false;

					// Directories are walked only up to the requested plane; for plane 3 with an
					// empty cache, directories 0, 1 and 2 are visited and their offsets cached.
					if (datasetPosition.Plane > offset.Count)
					{
						for (short d = (short) offset.Count; d < datasetPosition.Plane; d++)
						{
							// A failed SetDirectory means the file has fewer directories than the
							// requested plane.
							if (!tiff.SetDirectory(d))
								return false;

							offset.Add(tiff.CurrentDirOffset());
						}

						// Another thread may have cached a longer list meanwhile, so the shared
						// list is replaced only by a longer one.
						lock (_objectLock)
						{
							if (_imageFileOffsets[key].Count < offset.Count)
								_imageFileOffsets[key] = offset;
						}
					}

					// Plane is 1-based, so plane 3 uses offset[2]; jumping by offset avoids
					// walking directories again on later calls.
					var planeOffset = offset[datasetPosition.Plane - 1];
					if (!tiff.SetSubDirectory(planeOffset))
						return false;

					// Find the width and height of the image
					int width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
					int height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
					// Bits per sample are turned into bytes, so 16-bit data gives 2 and a 512 by
					// 512 plane needs 524288 bytes.
					int channelByteCount = tiff.GetField(TiffTag.BITSPERSAMPLE)[0].ToShort() / 8;

					if (channelData.Length < width * height * channelByteCount)
						throw new ArgumentException("Channel data array is not big enough.", nameof(channelData));

					int numberOfStrips = tiff.NumberOfStrips();
					int writeOffset = 0;
					// Strips are decoded one after another into the buffer, each starting where
					// the previous one ended.
					for (int strip = 0; strip < numberOfStrips; strip++)
					{
						// Read the data in the entire strip into memory
						int bytesRead = tiff.ReadEncodedStrip(strip, channelData, writeOffset, channelData.Length - writeOffset);
						// ReadEncodedStrip returns -1 on a decoding error, and the partly filled
						// buffer is then not valid.
						if (bytesRead == -1)
							return false;

						writeOffset += bytesRead;
					}

					return true;

				}
			}
			catch (Exception e)
			{
				// Exceptions are logged and turned into false so callers only see success or
				// failure.
				Log.Error(e, $"Could not load data at position: {datasetPosition}");
				return false;
			}
		}

		/// <summary>
		/// Answers only from the file map, so it reports whether a TIFF is listed for the channel
		/// without opening it.
		/// </summary>
		public bool HasChannel(DatasetPosition datasetPosition)
		{
			// to make sure the meta data is parsed
			if (GetImageMetadata(datasetPosition) == null)
				return false;

			var key = Tuple.Create(
				datasetPosition.TimePoint - 1,
				datasetPosition.SettingsProfile,
				datasetPosition.Position,
				datasetPosition.TileId,
				datasetPosition.View - 1,
				datasetPosition.Channel.Value,
				datasetPosition.ImageType);
			lock (_objectLock)
				return _imageFile.ContainsKey(key);
		}

		/// <summary>
		/// Returns null on success or an error message; every failure returns before the storing
		/// step, so a bad file leaves the shared state untouched.
		/// </summary>
		private string LoadMetadata(string omeCompanionFile, bool skipStoring = false)
		{
			XDocument xDocument;
			try
			{
				string fileContent = null;
				// FileShare.ReadWrite lets the companion file be read while another process still
				// has it open for writing.
				using (var fileStream = new FileStream(omeCompanionFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				using (var sr = new StreamReader(fileStream))
					fileContent = sr.ReadToEnd();

				xDocument = XDocument.Parse(fileContent);
			}
			catch (Exception e)
			{
				return e.Message;
			}

			string experimentSubDirectory = IO.Path.GetDirectoryName(omeCompanionFile);
			if (experimentSubDirectory == null)
				return "Could not get directory path";

			var ns = xDocument.Root.Name.Namespace;

			var oMEElement = xDocument.Element(ns + "OME");
			if (oMEElement == null)
				return "No OME element.";

			var creatorNameVersionString = oMEElement.Attribute("Creator")?.Value;
			if (creatorNameVersionString == null)
				return "No creator attribute.";

			var match = Regex.Match(creatorNameVersionString, CreatorNamingPattern);
			if (!match.Success)
				return "Could not parse creator name and version.";

			string softwareName = match.Groups[1].Value;
			string hardwareSerialNumber = match.Groups[2].Value;
			if (!Version.TryParse(match.Groups[3].Value, out var softwareVersion))
				return "Could not parse software version.";
			if (!Version.TryParse(match.Groups[4].Value, out var imageIoVersion))
				return "Could not parse format version.";
			// Version comparison fails for format versions below 1.0.0; a single number such as
			// "V1" already fails Version.TryParse.
			if (imageIoVersion < FirstCompatibleFormatVersion)
				return "Incompatible format version.";

			var images = oMEElement.Elements(ns + "Image").ToList();
			if (images.Count == 0)
				return "No image element found.";

			// Results are gathered in local dictionaries first and only copied into the shared
			// ones once the whole file parsed.
			var imageMetadata = new Dictionary<Tuple<int, string, string, Tuple<int, int>, ImageType>, ImageMetadata>();
			var imageFile = new Dictionary<Tuple<int, string, string, Tuple<int, int>, int, int, ImageType>, string>();
			var imageOffset = new Dictionary<Tuple<int, string, string, Tuple<int, int>, int, int, ImageType>, int>();
			int maxTimePointCount = 0;
			for (int i = 0; i < images.Count; i++)
			{
				var image = images[i];
				var name = image.Attribute("Name")?.Value;
				if (name == null)
					return $"Image name is missing.";

				// The image name is split on underscores: the first part is the position and the
				// second the settings profile.
				var imageNameSplit = image.Attribute("Name")?.Value.Split(DelimiterCharacter);
				if (imageNameSplit == null || imageNameSplit.Length < 2)
					return $"Could not parse image name.";

				// Look for the user defined STG position name
				string position = imageNameSplit[0];
				string settingsProfileName = imageNameSplit[1];
				var imageType = ImageType.Raw;
				if (name.Contains("_maxZ"))
					imageType = ImageType.MaximumProjectionZ;

				// Photomanipulation images are stored with a null settings profile in every key.
				if (settingsProfileName == "Photomanipulation")
				{
					imageType = ImageType.Photomanipulation;
					settingsProfileName = null;
				}

				// Images without a StageLabel are treated as the single tile (1,1) of a 1 by 1
				// grid.
				int tileX = 1, tileY = 1, tileCountX = 1, tileCountY = 1;
				var stageLabel = image.Element(ns + "StageLabel");
				if (stageLabel != null)
				{
					if (!double.TryParse(stageLabel.Attribute("X")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double tileXd))
						return $"Could not parse tile X.";
					if (!double.TryParse(stageLabel.Attribute("Y")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double tileYd))
						return $"Could not parse tile Y.";

					var stageLabelName = stageLabel.Attribute("Name")?.Value;
					if (stageLabelName == null)
						return $"Stage label name is missing.";

					var stageLabelMatch = Regex.Match(stageLabelName, StageLabelNamingPattern);
					if (!stageLabelMatch.Success)
						return $"Could not parse stage label name.";

					if (!int.TryParse(stageLabelMatch.Groups[1].Value, out tileX))
						return $"Could not parse tile X.";
					if (!int.TryParse(stageLabelMatch.Groups[2].Value, out tileY))
						return $"Could not parse tile Y.";
					if (!int.TryParse(stageLabelMatch.Groups[3].Value, out tileCountX))
						return $"Could not parse tile count X.";
					if (!int.TryParse(stageLabelMatch.Groups[4].Value, out tileCountY))
						return $"Could not parse tile count Y.";

					if (tileCountX < 1)
						return $"Tile count X is invalid.";
					if (tileCountY < 1)
						return $"Tile count Y is invalid.";

					// The numeric X and Y attributes must equal the indices in the label name;
					// with double.Epsilon this means exact equality.
					if (Math.Abs(tileXd - tileX) > double.Epsilon)
						return $"Tile X is inconsistent with stage label name.";
					if (Math.Abs(tileYd - tileY) > double.Epsilon)
						return $"Tile Y is inconsistent with stage label name.";
					if (tileX < 1 || tileX > tileCountX)
						return $"Tile X is out of range.";
					if (tileY < 1 || tileY > tileCountY)
						return $"Tile Y is out of range.";
				}

				var tileId = Tuple.Create(tileX, tileY);

				var imagePixels = image.Element(ns + "Pixels");
				if (imagePixels == null)
					return "No pixels element.";

				int timePointCount, sizeX, sizeY, sizeZ, channelCount;
				double pixelSizeX, pixelSizeY;
				double? zInterval, timeIncrement;

				if (!int.TryParse(imagePixels.Attribute("SizeT")?.Value, out timePointCount))
					return $"Could not parse size T.";
				if (!int.TryParse(imagePixels.Attribute("SizeX")?.Value, out sizeX))
					return $"Could not parse size X.";
				if (!int.TryParse(imagePixels.Attribute("SizeY")?.Value, out sizeY))
					return $"Could not parse size Y.";
				if (!int.TryParse(imagePixels.Attribute("SizeZ")?.Value, out sizeZ))
					return $"Could not parse size Z.";
				if (!int.TryParse(imagePixels.Attribute("SizeC")?.Value, out channelCount))
					return $"Could not parse size C.";
				if (!double.TryParse(imagePixels.Attribute("PhysicalSizeX")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out pixelSizeX))
					return $"Could not parse physical size X.";
				if (!double.TryParse(imagePixels.Attribute("PhysicalSizeY")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out pixelSizeY))
					return $"Could not parse physical size Y.";
				zInterval = null;
				timeIncrement = null;

				// Physical size Z and time increment are optional, and their units are only
				// checked when a value parsed.
				if (double.TryParse(imagePixels.Attribute("PhysicalSizeZ")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double physicalSizeZ))
					zInterval = physicalSizeZ;

				if (double.TryParse(imagePixels.Attribute("TimeIncrement")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double ti))
					timeIncrement = ti;

				if (imagePixels.Attribute("PhysicalSizeXUnit")?.Value != "µm")
					return $"Invalid physical size X unit.";
				if (imagePixels.Attribute("PhysicalSizeYUnit")?.Value != "µm")
					return $"Invalid physical size Y unit.";
				if (zInterval.HasValue)
					if (imagePixels.Attribute("PhysicalSizeZUnit")?.Value != "µm")
						return $"Invalid physical size Z unit.";
				if (timeIncrement.HasValue)
					if (imagePixels.Attribute("TimeIncrementUnit")?.Value != "s")
						return $"Invalid time increment unit.";
				if (imagePixels.Attribute("Type")?.Value != "uint16")
					return $"Invalid physical size X unit.";
				if (imagePixels.Attribute("DimensionOrder")?.Value != "XYZCT")
					return $"Invalid dimension order.";

				maxTimePointCount = Math.Max(maxTimePointCount, timePointCount);

				int channelViewCount = 1;
				var channels = imagePixels.Elements(ns + "Channel");

				int channelCount2 = channels.Count();
				if (channelCount2 != channelCount)
					return $"Detected channels do not match size C.";

				// Any channel whose name contains "View" marks the data as two-view, interleaving
				// views within channel indices, so six channel elements give three channels with
				// two views.
				if (channels.Any(xCh => xCh.Attribute("Name")?.Value.Contains("View") ?? false))
				{
					channelCount /= 2;
					channelViewCount = 2;
				}

				var colors = new List<string>();
				var color = new List<Color>();
				// Stepping by the view count takes one element per channel, and the channel name
				// is the part before the first underscore.
				for (int j = 0; j < channels.Count(); j += channelViewCount)
				{
					var channel = channels.ElementAtOrDefault(j);
					if (channel == null)
						return $"Missing channel element at index {j}.";

					var channelName = channel.Attribute("Name")?.Value.Split(DelimiterCharacter)[0];
					if (channelName == null)
						return $"Missing channel name at index {j}.";

					if (!int.TryParse(channel.Attribute("Color")?.Value, out int colorValue))
						return $"Could not parse channel color at index {j}.";
					if (channel.Attribute("SamplesPerPixel")?.Value != "1")
						return $"Invalid samples per pixel at index {j}.";

					colors.Add(channelName);
					color.Add(colorValue.ColorFromValue());
				}

				var tiffDataArr = new bool[timePointCount];
				var tiffData = imagePixels.Elements(ns + "TiffData");
				int tiffDataCount = tiffData.Count();
				for (int j = 0; j < tiffDataCount; j++)
				{
					var tiffDataXe = tiffData.ElementAtOrDefault(j);
					if (tiffDataXe == null)
						return $"Missing tiff element at index {j}.";

					if (!int.TryParse(tiffDataXe.Attribute("FirstT")?.Value, out int timepointIndex))
						return $"Could not parse tiff first T at index {j}.";
					if (!int.TryParse(tiffDataXe.Attribute("FirstC")?.Value, out int channelViewIndex))
						return $"Could not parse tiff first C at index {j}.";

					// FirstC combines channel and view; with two views FirstC 5 gives view 1 and
					// channel 2, and with one view the view is always 0.
					int viewIndex = channelViewIndex % channelViewCount;
					int channelIndex = channelViewIndex / channelViewCount;

					var fileName = tiffDataXe.Element(ns + "UUID")?.Attribute("FileName")?.Value;
					if (fileName == null)
						return $"Missing file name at index {j}.";

					// Entries naming this placeholder file get no key, so that time point and
					// channel count as absent.
					if (fileName != "empty.tif")
					{
						var key = Tuple.Create(
							timepointIndex,
							settingsProfileName,
							position,
							tileId,
							viewIndex,
							channelIndex,
							imageType);

						imageFile[key] = fileName;
						// The Z size is kept per key so the storing step can register one dataset
						// position per plane.
						imageOffset[key] = sizeZ;

						// Marks time points that have at least one real file; only those get plane
						// info and metadata.
						tiffDataArr[timepointIndex] = true;
					}
				}

				var planes = imagePixels.Elements(ns + "Plane");
				var centers = new Tuple<double, double, double>[timePointCount];
				var offsets = new int[timePointCount];
				var timeIntervals = new double[timePointCount];

				for (int timePoint = 0; timePoint < timePointCount; timePoint++)
				{
					if (tiffDataArr[timePoint])
					{
						// Planes are matched to the time point through TheT, and the first and
						// last matching planes supply timing and position.
						var planesAtT = planes.Where(xP => int.TryParse(xP.Attribute("TheT")?.Value, out int valueT) && valueT == timePoint);

						Tuple<double, double, double> center = null;
						int offset = 1;

						if (!planesAtT.Any())
							return $"No plane info detected at time point {timePoint}.";

						var firstPlane = planesAtT.First();
						var lastPlane = planesAtT.Last();

						if (!double.TryParse(firstPlane.Attribute("DeltaT")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double deltaT))
							return $"Could not parse plane time delta T at time point {timePoint}.";
						if (firstPlane.Attribute("DeltaTUnit")?.Value != "s")
							return $"Invalid delta T unit at time point {timePoint}.";

						timeIntervals[timePoint] = deltaT;

						bool centerSuccess = true;
						if (!double.TryParse(firstPlane.Attribute("PositionX")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double centerX))
							centerSuccess = false;
						if (!double.TryParse(firstPlane.Attribute("PositionY")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double centerY))
							centerSuccess = false;
						if (!double.TryParse(firstPlane.Attribute("PositionZ")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double centerZ1))
							centerSuccess = false;
						if (!double.TryParse(lastPlane.Attribute("PositionZ")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double centerZ2))
							centerSuccess = false;

						if (centerSuccess)
						{
							// Offset is -1 when Z increases from first to last plane and 1
							// otherwise; Z 10 to 20 gives -1 and a center Z of 15.
							if (centerZ1 < centerZ2)
								offset = -1;

							// Center stays null when any position attribute fails to parse, while
							// the time delta is still required.
							center = Tuple.Create(centerX, centerY, (centerZ1 + centerZ2) / 2.0);
						}

						centers[timePoint] = center;
						offsets[timePoint] = offset;
					}
				}

				for (int timePoint = 0; timePoint < timePointCount; timePoint++)
				{
					if (tiffDataArr[timePoint])
					{
						// One ImageSize is built per time point with the halved channel count and
						// the view count from the channel scan.
						var imageSize = new ImageSize(sizeX, sizeY, timePointCount, sizeZ, channelCount, channelViewCount, Tuple.Create(tileCountX, tileCountY), 2);
						var metadata = new ImageMetadata(
							1 + timePoint,
							settingsProfileName,
							position,
							tileId,
							timeIntervals[timePoint],
							timeIncrement,
							pixelSizeX,
							pixelSizeY,
							zInterval,
							centers[timePoint],
							offsets[timePoint],
							imageSize,
							colors.AsReadOnly(),
							color.AsReadOnly(),
							imageType,
							softwareName,
							hardwareSerialNumber,
							softwareVersion);

						var key = Tuple.Create(timePoint, settingsProfileName, position, tileId, imageType);
						imageMetadata[key] = metadata;
					}
				}
			}

			// CheckCompatibility uses this to validate a file without touching the caches.
			if (skipStoring)
				return null;

			lock (_objectLock)
			{
				// Metadata is overwritten on each reload so changed values replace older ones.
				foreach (var im in imageMetadata)
					_imageMetadata[im.Key] = im.Value;

				foreach (var ifile in imageFile)
				{
					// Known file keys are skipped so reloading a growing file neither resets
					// cached plane offsets nor adds dataset positions twice.
					if (!_imageFile.ContainsKey(ifile.Key))
					{
						var fullPath = IO.Path.Combine(experimentSubDirectory, ifile.Value);
						_imageFile[ifile.Key] = fullPath;
						_imageFileOffsets[ifile.Key] = new List<long>();

						int timePointIndex = ifile.Key.Item1;
						string settingsProfileName = ifile.Key.Item2;
						string positionName = ifile.Key.Item3;
						var tileId = ifile.Key.Item4;
						int viewIndex = ifile.Key.Item5;
						int channelIndex = ifile.Key.Item6;

						int sizeZ = imageOffset[ifile.Key];

						for (int j = 0; j < sizeZ; j++)
						{
							// Dataset positions go back to 1-based time point, plane and view,
							// while the channel index is kept as stored.
							var datasetPosition = new DatasetPosition(timePointIndex + 1, settingsProfileName, positionName, tileId, j + 1, viewIndex + 1, channelIndex, ifile.Key.Item7);
							_datasetSize.AddDatasetPosition(datasetPosition);
						}
					}
				}

				// Keyed by the path as passed in, which matches the path GetImageMetadata builds
				// when looking it up.
				_metadataTimePointCount[omeCompanionFile] = maxTimePointCount;
			}
			return null;
		}

		#endregion
	}
}
