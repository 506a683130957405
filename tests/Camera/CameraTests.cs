/*
 * Tests the camera started over a copy of the shipped settings through CameraRig. Each acquisition
 * test takes a stack, then reads the saved OME-TIFF back and compares it image by image with the
 * device's buffer. The command tests send remote commands through RemoteCommands and read fields
 * of the JSON response. SoftwareFrame rebuilds the software camera's pixels, so that saved images
 * and cropped ImageGet data can be compared exactly. The converter test works on a JSON string
 * alone, without a rig.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Camera.Services.SettingsConverters;
using ImageIO.Models;
using ImageIO.Services.ImageProviders.ImageReaders;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MicroscopeTests
{
    /// <summary>
    /// The camera (CAM) of the shipped settings: acquisitions through its software, DCAM and SDK3 drivers into the
    /// buffer and saved as OME-TIFF, its remote commands, and the storage-settings converter.
    /// </summary>
    public class CameraTests
    {
        /// <summary>
        /// The 512 x 512 frames of the shipped software camera in view 1: channel and frame of the series set the
        /// level of a diagonal gradient.
        /// </summary>
        private static ushort[] SoftwareFrame(int channel, int frame, int left = 0, int top = 0, int width = 512, int height = 512)
        {
            var pixels = new ushort[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    pixels[y * width + x] = (ushort)(1000 * (channel + 1) + 10 * frame + (left + x + top + y) % 10);
            return pixels;
        }

        private static ushort[] ToPixels(byte[] data)
        {
            // Two bytes make one 16-bit pixel, in the platform's byte order, which matches how the
            // frames are compared.
            var pixels = new ushort[data.Length / 2];
            Buffer.BlockCopy(data, 0, pixels, 0, data.Length);
            return pixels;
        }

        /// <summary>
        /// Plane and view are counted from 1 and channel from 0, as the loops below use them; time
        /// point 1, tile (1, 1) and the Raw type match what CameraRig.Acquire takes.
        /// </summary>
        private static DatasetPosition At(int plane, int view, int channel)
            => new DatasetPosition(1, CameraRig.Settings, CameraRig.Position, Tuple.Create(1, 1), plane, view, channel, ImageType.Raw);

        /// <summary>
        /// Reads the saved experiment back and compares every image with the buffered one; returns the images.
        /// </summary>
        private static List<ushort[]> AssertSavedAsBuffered(CameraRig rig, int planes, int views, int channels)
        {
            var buffer = rig.Device.Buffer;
            Assert.True(buffer.HasAcquiredAllImages());
            Assert.True(buffer.HasSavedAllImages());
            // CameraRig.Acquire names the experiment "Experiment", so that is the folder read
            // below the storage path.
            var reader = ImageReaderUtils.GetReader("OME-TIFF Stack");
            reader.InitializeReading(Path.Combine(rig.StoragePath, "Experiment"));

            var images = new List<ushort[]>();
            // Each image is AOIWidth × AOIHeight pixels of 2 bytes, so an offset that shrinks the
            // area of interest also shrinks these buffers. Both buffers are reused for every
            // image; ToPixels copies each one out.
            var saved = new byte[rig.Device.AOIWidth * rig.Device.AOIHeight * 2];
            var buffered = new byte[saved.Length];
            // Images are added by channel, then view, then plane, so the index is channel × views
            // × planes + (view − 1) × planes + (plane − 1).
            for (int channel = 0; channel < channels; channel++)
                for (int view = 1; view <= views; view++)
                    for (int plane = 1; plane <= planes; plane++)
                    {
                        Assert.True(reader.GetChannelAt(At(plane, view, channel), saved));
                        Assert.True(buffer.GetChannelAt(At(plane, view, channel), buffered));
                        Assert.Equal(buffered, saved);
                        images.Add(ToPixels(saved));
                    }
            return images;
        }

        [Fact]
        public void SoftwareCameraStackOfTwoChannelsIsBufferedAndSavedAsOmeTiff()
        {
            using var rig = new CameraRig();

            rig.Acquire(3, false, "GFP", "RFP");

            var images = AssertSavedAsBuffered(rig, 3, 1, 2);
            // With one view, channel 1 at plane 3 is images[1 × 3 + 2] = images[5]. A channel's
            // frame number is its plane minus one.
            for (int channel = 0; channel < 2; channel++)
                for (int frame = 0; frame < 3; frame++)
                    Assert.Equal(SoftwareFrame(channel, frame), images[channel * 3 + frame]);
            var metadata = rig.Device.Buffer.Metadata;
            Assert.Equal(new[] { "GFP", "RFP" }, metadata.ChannelNames);
            Assert.Equal(0.325, metadata.VoxelXSize);
        }

        [Fact]
        public void DcamCamerasOfTwoViewsFillTheBufferAndAreSaved()
        {
            // Two cameras, one for each view; the view-2 camera's frames are flipped vertically.
            const string driver = @"{ ""DriverType"": ""HamamatsuCamera"", ""SensorWidth"": 2048, ""SensorHeight"": 2048,
                ""View1Camera1"": ""100001"", ""View2Camera1"": ""100002"", ""View2Camera1FlipVertically"": true, ""BufferLength"": 8 }";
            using var rig = new CameraRig(driver, json =>
            {
                // A buffer of 3 is smaller than the 12 images of this stack.
                json["BufferLength"] = 3;
                json["Channels"] = 2;
                json["Views"] = 2;
            });

            rig.Acquire(3, true, "GFP", "RFP");

            var images = AssertSavedAsBuffered(rig, 3, 2, 2);
            // 3 planes × 2 views × 2 channels = 12 images. Twelve distinct images mean that no
            // position holds a copy of another.
            Assert.Equal(12, images.Select(image => string.Join(",", image)).Distinct().Count());
        }

        [Fact]
        public void Sdk3CameraFillsTheBufferAndIsSaved()
        {
            const string driver = @"{ ""DriverType"": ""AndorCamera"", ""SensorWidth"": 2048, ""SensorHeight"": 2048,
                ""View1Camera1"": 0, ""BufferLength"": 4 }";
            using var rig = new CameraRig(driver, json =>
            {
                json["BufferLength"] = 3;
                json["Channels"] = 2;
            });
            Assert.Equal(-15.0, rig.Device.SensorTemperature);

            rig.Acquire(3, false, "GFP", "RFP");

            var images = AssertSavedAsBuffered(rig, 3, 1, 2);
            // 3 planes × 1 view × 2 channels = 6 distinct images.
            Assert.Equal(6, images.Select(image => string.Join(",", image)).Distinct().Count());
        }

        [Fact]
        public void ImageGetAnswersAnErrorBeforeAnyAcquisitionThenTheCroppedPixelsOfAPlane()
        {
            using var rig = new CameraRig();

            var before = rig.Send("ImageGet");
            Assert.False((bool)before["Success"]);
            Assert.Equal("No image available!", (string)before["ErrorMessage"]);

            rig.Acquire(2, false, "GFP", "RFP");
            // ChannelIndex counts from 1: channel 2 and plane 2 are SoftwareFrame channel 1, frame
            // 1, cropped at (10, 20) to 30 × 4 pixels.
            var image = rig.Send("ImageGet", new { Plane = 2, ChannelIndex = 2, Left = 10, Top = 20, Width = 30, Height = 4 });

            Assert.True((bool)image["Success"], (string)image["ErrorMessage"]);
            Assert.Equal((30, 4), ((int)image["Width"], (int)image["Height"]));
            Assert.Equal(SoftwareFrame(1, 1, 10, 20, 30, 4), ToPixels(Convert.FromBase64String((string)image["ImageData"])));
            // With two channels, index 3 is out of range. Plane and view are left out and answer
            // as 1, as the message shows.
            Assert.Equal("Could not find data at given channel index 3, view index 1 and plane 1.",
                         (string)rig.Send("ImageGet", new { ChannelIndex = 3 })["ErrorMessage"]);
        }

        [Fact]
        public void ImageInfoGetDescribesTheBufferedStack()
        {
            using var rig = new CameraRig();
            Assert.Equal("No image available!", (string)rig.Send("ImageInfoGet")["ErrorMessage"]);

            rig.Acquire(2, false, "GFP", "RFP");
            var info = rig.Send("ImageInfoGet");

            Assert.True((bool)info["Success"], (string)info["ErrorMessage"]);
            Assert.Equal((512, 512, 2, 2, 1), ((int)info["Width"], (int)info["Height"], (int)info["Planes"], (int)info["Channels"], (int)info["Views"]));
            Assert.Equal((CameraRig.Position, CameraRig.Settings, 1), ((string)info["Position"], (string)info["Settings"], (int)info["TimePoint"]));
            // Voxel Z is the 2.0 that CameraRig.Acquire passes as its last parameter.
            Assert.Equal((0.325, 0.325, 2.0, 1.0), ((double)info["VoxelX"], (double)info["VoxelY"], (double)info["VoxelZ"], (double)info["NumericalAperture"]));
        }

        [Fact]
        public void OffsetSetMovesTheAreaOfInterestAndSavesTheOffsetToTheObjective()
        {
            using var rig = new CameraRig();

            var set = rig.Send("OffsetSet", new { OffsetX = 12, OffsetY = -8 });

            Assert.True((bool)set["Success"], (string)set["ErrorMessage"]);
            var get = rig.Send("OffsetGet");
            Assert.Equal((12, -8), ((int)get["OffsetX"], (int)get["OffsetY"]));
            // Each absolute offset is taken off the 512-pixel size: 512 − 12 = 500 and 512 − 8 =
            // 504.
            Assert.Equal((500, 504), (rig.Device.AOIWidth, rig.Device.AOIHeight));
            var saved = JObject.Parse(File.ReadAllText(rig.ObjectiveFile));
            Assert.Equal((12, -8), ((int)saved["OffsetX"], (int)saved["OffsetY"]));

            // 512 − 505 = 7 px is under the 10 px floor, so the request is refused and the saved
            // offset stays 12.
            Assert.Equal("Offsets are not valid, resulting image size would be smaller than 10px.",
                         (string)rig.Send("OffsetSet", new { OffsetX = 505, OffsetY = 0 })["ErrorMessage"]);
            Assert.Equal(12, (int)rig.Send("OffsetGet")["OffsetX"]);
        }

        [Fact]
        public void DisplayedViewSetOutOfTheViewsAnswersAnError()
        {
            using var rig = new CameraRig();

            var response = rig.Send("DisplayedViewSet", new { View = 2 });

            Assert.False((bool)response["Success"]);
            Assert.Equal("View is not valid, should be between 1 and 1.", (string)response["ErrorMessage"]);
            Assert.True((bool)rig.Send("DisplayedViewSet", new { View = 1 })["Success"]);
        }

        [Fact]
        public void StorageSettingsConverterDropsTheOldTiffFormats()
        {
            const string settings = @"{ ""Items"": [
                { ""Name"": ""Stack"", ""Format"": ""TIFF Stack"" },
                { ""Name"": ""OME"", ""Format"": ""OME-TIFF Stack"" },
                { ""Name"": ""Image"", ""Format"": ""TIFF Image"" } ], ""Version"": ""2.1.0.0"" }";

            // Convert returns null on success and puts the converted JSON in its out parameter.
            // Only the item in the OME-TIFF Stack format is kept.
            Assert.Null(new StorageSettingsConverterV2_2_0_0().Convert(settings, out var converted));

            Assert.Equal(new[] { "OME" }, JObject.Parse(converted)["Items"].Select(item => (string)item["Name"]));
        }
    }
}
