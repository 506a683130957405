/*
 * Builds the OME-XML companion file for a TIFF series, and the small OME-XML block embedded in
 * each TIFF that points back to it. Initialize loads or creates the companion document, adds or
 * updates the Image element for one tile, and appends TiffData and Plane entries for the latest
 * time point, recording one fresh UUID per channel file. GetTiffMetadataString and
 * GetTiffMetadataBytes use those UUIDs, so they must follow Initialize. SaveXml writes the
 * companion document to disk. Errors are logged and returned as messages; null means success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ImageIO.Models;
using NLog;

namespace ImageIO.Services.ImageWriters.Utilities
{
    internal class OMEXmlWriter
    {
        #region Constants

        /// <summary>
        /// Prepended by SaveXml, because XDocument.ToString leaves out the declaration.
        /// </summary>
        private static string XmlHeader = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n";

        private static XNamespace XmlNamespace = "http://www.openmicroscopy.org/Schemas/OME/2016-06";
        private static XNamespace XmlXsiNamespace = "http://www.w3.org/2001/XMLSchema-instance";
        private static readonly Version ImageFormatVersion = new Version(1, 1, 0);

        private const string OmeCompanionFileName = "ome-tiff.companion.ome";
        private const string XmlXsiSchemaLocation = "http://www.openmicroscopy.org/Schemas/OME/2016-06 http://www.openmicroscopy.org/Schemas/OME/2016-06/ome.xsd";
        /// <summary>
        /// File name used by the TiffData entry for time point 0 of a new image that has several
        /// time points.
        /// </summary>
        public const string EmptyImageName = "empty.tif";
        #endregion

        #region Fields

        private XDocument _xDoc;

        private string _omeXmlFilePath;
        private string _omeXmlFileName;
        /// <summary>
        /// UUID of the companion document, either kept from an existing file or newly created, and
        /// written into each TIFF's BinaryOnly reference.
        /// </summary>
        private string _omeXmlGuid;
        /// <summary>
        /// One UUID per channel file from the latest Initialize, indexed by channel.
        /// </summary>
        private List<string> _fileGuids;

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        #endregion

        #region Properties

        /// <summary>
        /// True when Initialize created a new Image element for more than one time point, which
        /// tells the caller to supply the placeholder image file.
        /// </summary>
        public bool NeedEmptyImage { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// channelColors and fileNames are read with the same index as channelNames, so both need
        /// at least as many entries. Returns null on success; any exception, such as a companion
        /// file without a UUID attribute, is logged and turned into an error message.
        /// </summary>
        public string Initialize(string rootDirectory, string imageName, ImageMetadata metadata, List<string> channelNames, List<ImageColor> channelColors, List<string> fileNames)
        {
            _fileGuids = new List<string>();
            try
            {
                _omeXmlFilePath = Path.Combine(rootDirectory, imageName, OmeCompanionFileName);
                _omeXmlFileName = Path.GetFileName(_omeXmlFilePath);
                XElement xOme;
                if (File.Exists(_omeXmlFilePath))
                {
                    NeedEmptyImage = false;
                    _xDoc = XDocument.Load(_omeXmlFilePath);
                    xOme = _xDoc.Element(XmlNamespace + "OME");
                    // Reusing the stored UUID keeps the references in TIFFs written earlier valid.
                    _omeXmlGuid = xOme.Attribute("UUID").Value;
                }
                else
                {
                    _omeXmlGuid = $"urn:uuid:{Guid.NewGuid()}";
                    _xDoc = GenerateBaseOmeDoc(_omeXmlGuid);
                    xOme = _xDoc.Element(XmlNamespace + "OME");
                    xOme.Add(new XAttribute("Creator", $"{metadata.CompanyName}, {metadata.SoftwareName}, V{metadata.SoftwareVersion}, V{ImageFormatVersion}"));
                }

                // Tiles are numbered row by row from one: with 3x2 tiles, TileId (2,2) gives (2 -
                // 1) * 3 + 2 = 5, so the ID is Image:5 and, for tiled data, the name suffix is
                // _tile005.
                int tileIndex = (metadata.TileId.Item2 - 1) * metadata.ImageSize.Tiles.Item1 + metadata.TileId.Item1;
                string imageId = $"Image:{tileIndex}";
                XElement xImage = xOme.Elements(XmlNamespace + "Image").FirstOrDefault(xI => xI.Attribute("ID").Value == imageId);

                XElement xPixels;
                if (xImage == null) // This is a new image
                {
                    // Overrides the value set by the load branch, so a new image in an existing
                    // file also gets the placeholder when it has several time points.
                    NeedEmptyImage = metadata.ImageSize.TimePoints != 1;
                    var imageNameToUse = imageName;
                    if (metadata.ImageSize.Tiles.Item1 != 1 || metadata.ImageSize.Tiles.Item2 != 1)
                    {
                        imageNameToUse += $"_tile{tileIndex:000}";
                    }

                    xImage = new XElement(XmlNamespace + "Image",
                        new XAttribute("ID", imageId),
                        new XAttribute("Name", imageNameToUse));

                    if (metadata.ImageSize.Tiles.Item1 != 1 || metadata.ImageSize.Tiles.Item2 != 1)
                    {
                        var xStageLabel = new XElement(XmlNamespace + "StageLabel",
                            new XAttribute("Name",
                                $"({metadata.TileId.Item1},{metadata.TileId.Item2}) of {metadata.ImageSize.Tiles.Item1}x{metadata.ImageSize.Tiles.Item2}"),
                            new XAttribute("X", (double)metadata.TileId.Item1),
                            new XAttribute("Y", (double)metadata.TileId.Item2));
                        xImage.Add(xStageLabel);
                    }

                    xOme.Add(xImage);

                    xPixels = new XElement(XmlNamespace + "Pixels");
                    xImage.Add(xPixels);

                    xPixels.Add(new XAttribute("ID", "Pixels:1"));
                    xPixels.Add(new XAttribute("SizeT", metadata.ImageSize.TimePoints));
                    xPixels.Add(new XAttribute("SizeX", metadata.ImageSize.Width));
                    xPixels.Add(new XAttribute("SizeY", metadata.ImageSize.Height));
                    xPixels.Add(new XAttribute("SizeZ", metadata.ImageSize.Planes));
                    xPixels.Add(new XAttribute("SizeC", channelNames.Count));
                    xPixels.Add(new XAttribute("PhysicalSizeX", metadata.VoxelXSize));
                    xPixels.Add(new XAttribute("PhysicalSizeXUnit", "µm"));
                    xPixels.Add(new XAttribute("PhysicalSizeY", metadata.VoxelYSize));
                    xPixels.Add(new XAttribute("PhysicalSizeYUnit", "µm"));
                    if (metadata.VoxelZSize.HasValue)
                    {
                        xPixels.Add(new XAttribute("PhysicalSizeZ", metadata.VoxelZSize));
                        xPixels.Add(new XAttribute("PhysicalSizeZUnit", "µm"));
                    }

                    if (metadata.TimeInterval.HasValue)
                    {
                        xPixels.Add(new XAttribute("TimeIncrement", metadata.TimeInterval));
                        xPixels.Add(new XAttribute("TimeIncrementUnit", "s"));
                    }

                    // Planes vary fastest, then channels, then time points, matching the
                    // per-channel TiffData entries added below.
                    xPixels.Add(new XAttribute("DimensionOrder", "XYZCT"));
                    xPixels.Add(new XAttribute("Type", "uint16"));

                    for (int i = 0; i < channelNames.Count; i++)
                    {
                        int color = channelColors[i].ColorToValue();
                        var xChannel = new XElement(XmlNamespace + "Channel",
                            new XAttribute("ID", $"Channel:{i + 1}"),
                            new XAttribute("Name", channelNames[i]),
                            new XAttribute("Color", color),
                            new XAttribute("SamplesPerPixel", 1));
                        xPixels.Add(xChannel);
                    }
                }
                else
                {
                    // For an existing image only the time point count is raised; channels and
                    // sizes stay as first written.
                    xPixels = xImage.Element(XmlNamespace + "Pixels");
                    xPixels.Attribute("SizeT").SetValue(metadata.ImageSize.TimePoints);
                }

                // The placeholder covers time point 0 of channel 0 with a single plane.
                if (NeedEmptyImage)
                {
                    string uuid = $"urn:uuid:{Guid.NewGuid()}";

                    xPixels.Add(GenerateTiffData(1, 0, 1, EmptyImageName, uuid));
                }

                // Each call appends one TiffData per channel for the newest time point, with
                // FirstT = TimePoints - 1, covering all planes from IFD 0 of that channel's file.
                for (int i = 0; i < channelNames.Count; i++)
                {
                    string uuid = $"urn:uuid:{Guid.NewGuid()}";
                    xPixels.Add(GenerateTiffData(metadata.ImageSize.TimePoints, i, metadata.ImageSize.Planes, fileNames[i], uuid));
                    _fileGuids.Add(uuid);
                }

                // One Plane element records the time delta and stage position of the first Z plane
                // of the newest time point; a second one below records the last plane when there
                // is more than one.
                XElement xPlane0 = new XElement(XmlNamespace + "Plane",
                    new XAttribute("TheT", metadata.ImageSize.TimePoints - 1),
                    new XAttribute("TheC", 0),
                    new XAttribute("TheZ", 0),
                    new XAttribute("DeltaT", metadata.TimeDelta),
                    new XAttribute("DeltaTUnit", "s"),
                    new XAttribute("PositionX", metadata.Coordinates.Item1),
                    new XAttribute("PositionXUnit", "µm"),
                    new XAttribute("PositionY", metadata.Coordinates.Item2),
                    new XAttribute("PositionYUnit", "µm"),
                    new XAttribute("PositionZ", GetCoordinateZForPlane(metadata, 1)),
                    new XAttribute("PositionZUnit", "µm"));

                xPixels.Add(xPlane0);

                if (metadata.ImageSize.Planes > 1)
                {
                    XElement xPlane1 = new XElement(XmlNamespace + "Plane",
                        new XAttribute("TheT", metadata.ImageSize.TimePoints - 1),
                        new XAttribute("TheC", 0),
                        new XAttribute("TheZ", metadata.ImageSize.Planes - 1),
                        new XAttribute("PositionX", metadata.Coordinates.Item1),
                        new XAttribute("PositionXUnit", "µm"),
                        new XAttribute("PositionY", metadata.Coordinates.Item2),
                        new XAttribute("PositionYUnit", "µm"),
                        new XAttribute("PositionZ", GetCoordinateZForPlane(metadata, metadata.ImageSize.Planes)),
                        new XAttribute("PositionZUnit", "µm"));
                    xPixels.Add(xPlane1);
                }
            }
            catch (Exception ex)
            {
                string errMessage = $"Could not load ome-tiff companion file.";
                Log.Error(ex, errMessage);
                return errMessage;
            }

            return null;
        }

        public byte[] GetTiffMetadataBytes(int channelIndex)
        {
            return Encoding.UTF8.GetBytes(GetTiffMetadataString(channelIndex));
        }

        /// <summary>
        /// Builds a separate document whose UUID is the channel file's UUID from Initialize and
        /// whose BinaryOnly element names the companion file and its UUID; channelIndex must be
        /// below that call's channel count.
        /// </summary>
        public string GetTiffMetadataString(int channelIndex)
        {
            XDocument xDoc = GenerateBaseOmeDoc(_fileGuids[channelIndex]);

            xDoc.Element(XmlNamespace + "OME").Add(
                new XElement(XmlNamespace + "BinaryOnly",
                    new XAttribute("MetadataFile", _omeXmlFileName),
                    new XAttribute("UUID", _omeXmlGuid))
            );

            return xDoc.ToString();
        }

        /// <summary>
        /// Writes the whole companion document, replacing the file, and returns null on success or
        /// a logged error message.
        /// </summary>
        public string SaveXml()
        {
            try
            {
                string data = _xDoc.ToString();

                // Fixes the xml pretty print from XDocument to insert the xml version
                data = XmlHeader + data;

                // Removes the space characters at the beginning of each line that contains the UUID element
                // and is then merged with the upper line
                data = Regex.Replace(data, @"\s+(?=<UUID)", "");

                // Removes space chracters at the end of the UUID line, this lines are then merged with the lower line
                data = Regex.Replace(data, @"(?<=</UUID>)\s+", "");

                File.WriteAllText(_omeXmlFilePath, data, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                string errMessage = $"Could not write into ome-tiff companion file.";
                Log.Error(ex, errMessage);
                return errMessage;
            }

            return null;
        }

        /// <summary>
        /// Centres the Z stack on the stage Z coordinate, stepping by the voxel Z size in the stack
        /// direction. With 5 planes, voxel size 2, direction 1 and Z 10, plane 1 lies at 10 + (4 -
        /// 0) = 14 and plane 5 at 10 + (4 - 8) = 6. Without a voxel Z size, every plane sits at Z
        /// 10.
        /// </summary>
        private static double GetCoordinateZForPlane(ImageMetadata metadata, int plane)
        {
            var pos = metadata.Coordinates.Item3;
            var voxelZSize = metadata.VoxelZSize;
            if (!voxelZSize.HasValue)
                return pos;

            var numPlanes = metadata.ImageSize.Planes;
            var direction = metadata.ZStackDirection;

            var p = pos +
                    direction * (((numPlanes - 1) * voxelZSize.Value / 2) - (plane - 1) * voxelZSize.Value);

            return p;
        }

        /// <summary>
        /// Root OME element with the schema namespace, the schema location and the given UUID; the
        /// companion file and each per-TIFF block both start from it.
        /// </summary>
        private static XDocument GenerateBaseOmeDoc(string docUUID)
        {
            XDocument xDoc = new XDocument(
                new XDeclaration("1.0", "UTF-8", null));

            XElement xOme = new XElement(XmlNamespace + "OME");
            xOme.Add(new XAttribute(XNamespace.Xmlns + "xsi", XmlXsiNamespace));
            xOme.Add(new XAttribute(XmlXsiNamespace + "schemaLocation", XmlXsiSchemaLocation));
            xOme.Add(new XAttribute("UUID", docUUID));
            xDoc.Add(xOme);

            return xDoc;
        }

        /// <summary>
        /// Converts the one-based time point to the zero-based FirstT; the UUID child names the
        /// file that holds these planes.
        /// </summary>
        private static XElement GenerateTiffData(int timePoint, int channelIndex, int planeCount, string fileName, string fileGuid)
        {
            return new XElement(XmlNamespace + "TiffData",
                new XAttribute("FirstT", timePoint - 1), new XAttribute("FirstC", channelIndex), new XAttribute("FirstZ", 0),
                new XAttribute("IFD", 0), new XAttribute("PlaneCount", planeCount),
                new XElement(XmlNamespace + "UUID",
                    new XAttribute("FileName", fileName), fileGuid));
        }

        #endregion
    }
}
