/*
 * These tests drive an ImageBuffer and an ImageSaver the way a camera run does, read the saved
 * OME-TIFF stacks back through the reader from ImageReaderUtils, and compare the pixels with the
 * frames from ImageIORig. Every test has its own temporary experiment folder, and Dispose removes
 * it with everything in it. The saving test needs this order for each time point: Initialize the
 * buffer, StartSavingImages, write the frames, then WaitSavingComplete. Other tests check the
 * messages of the static validators and show that ImageBufferAwareProvider answers from the buffer
 * before anything is saved.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using ImageIO.Models;
using ImageIO.Services;
using ImageIO.Services.ImageProviders;
using ImageIO.Services.ImageProviders.ImageReaders;
using ImageIO.Services.ImageWriters;
using Xunit;

namespace MicroscopeTests
{
    /// <summary>
    /// Saving buffered stacks as OME-TIFF and reading them back, the storage validators, and the
    /// buffer-first provider the viewer reads from.
    /// </summary>
    public class ImageSaverTests : IDisposable
    {
        /// <summary>
        /// The same format name picks the writer, the reader and the validators' rules.
        /// </summary>
        private const string Format = "OME-TIFF Stack";
        /// <summary>
        /// The number of planes per stack, so one time point is 3 planes × 2 channels × 2 views =
        /// 12 images.
        /// </summary>
        private const int Planes = 3;
        /// <summary>
        /// xUnit builds a new instance for each test, so the GUID gives each test a folder of its
        /// own.
        /// </summary>
        private readonly string _experimentDirectory = Path.Combine(Path.GetTempPath(), "ImageSaver_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // The validator test never creates the folder, and the failed-write test puts a file
            // there, for which Exists is false; Delete would throw on a missing folder.
            if (Directory.Exists(_experimentDirectory))
                Directory.Delete(_experimentDirectory, true);
        }

        /// <summary>
        /// Two channels, two views, two time points through one buffer and saver, as a camera saves
        /// an experiment; read back under a culture with a decimal comma.
        /// </summary>
        [Theory]
        [InlineData("None")]
        [InlineData("LZW")]
        [InlineData("ZIP")]
        public void SavedStacksAndMaximumProjectionsReadBackUnchanged(string compression)
        {
            // The buffer holds 12 images of Width × Height × 2 bytes, exactly one whole time
            // point.
            var buffer = new ImageBuffer(Planes * 2 * 2, ImageIORig.Width * ImageIORig.Height * 2);
            var saver = new ImageSaver(buffer);
            for (int timePoint = 1; timePoint <= 2; timePoint++)
            {
                // The buffer is initialized again for each time point with that time point's
                // metadata; true is passed only for the first.
                buffer.Initialize(ImageIORig.Metadata(timePoint, Planes, 2, "GFP", "RFP"), timePoint == 1, Planes * 2 * 2, false);
                // The patterns keep to what the validators accept: the directory has no channel
                // and the file has no plane.
                saver.StartSavingImages(_experimentDirectory, "[P]_[S]", "[CH]_[T]", Format, compression, true);
                for (int plane = 1; plane <= Planes; plane++)
                    for (int channel = 0; channel < 2; channel++)
                        for (int view = 1; view <= 2; view++)
                            ImageIORig.Write(buffer, channel, view, ImageIORig.Frame(timePoint, channel, view, plane));
                // This lets the time point's saving end before the buffer is initialized for the
                // next one, and before anything is read back.
                saver.WaitSavingComplete();
            }

            var culture = CultureInfo.CurrentCulture;
            // German formatting uses a decimal comma, so the exact voxel sizes checked below show
            // that the saved metadata is read without regard to the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var reader = ImageReaderUtils.GetReader(Format);
                // Null means the reader accepts the folder.
                Assert.Null(reader.CheckCompatibility(_experimentDirectory));
                reader.InitializeReading(_experimentDirectory);
                var data = new byte[ImageIORig.Width * ImageIORig.Height * 2];
                for (int timePoint = 1; timePoint <= 2; timePoint++)
                    for (int channel = 0; channel < 2; channel++)
                        for (int view = 1; view <= 2; view++)
                        {
                            for (int plane = 1; plane <= Planes; plane++)
                            {
                                var position = new DatasetPosition(timePoint, "S1", "P1", Tuple.Create(1, 1), plane, view, channel, ImageType.Raw);
                                Assert.True(reader.GetChannelAt(position, data));
                                Assert.Equal(ImageIORig.Frame(timePoint, channel, view, plane), ImageIORig.ToPixels(data));
                            }

                            var maxPosition = new DatasetPosition(timePoint, "S1", "P1", Tuple.Create(1, 1), 1, view, channel, ImageType.MaximumProjectionZ);
                            Assert.True(reader.GetChannelAt(maxPosition, data));
                            // For each pixel index, the maximum over planes 1 to 3: pixel values
                            // 5, 9 and 7 in the three planes give 9.
                            var expectedMax = Enumerable.Range(0, ImageIORig.Width * ImageIORig.Height)
                                .Select(i => Enumerable.Range(1, Planes).Max(p => ImageIORig.Frame(timePoint, channel, view, p)[i]));
                            Assert.Equal(expectedMax, ImageIORig.ToPixels(data));
                        }

                // A null channel asks for the metadata of the stack rather than of one channel.
                var metadata = reader.GetImageMetadata(new DatasetPosition(2, "S1", "P1", Tuple.Create(1, 1), 1, 1, null, ImageType.Raw));
                Assert.Equal(new ImageSize(ImageIORig.Width, ImageIORig.Height, 2, Planes, 2, 2, Tuple.Create(1, 1), 2), metadata.ImageSize);
                Assert.Equal(new[] { "GFP", "RFP" }, metadata.ChannelNames);
                Assert.Equal(new[] { ImageColor.Green, ImageColor.Red }, metadata.ChannelColors);
                Assert.Equal(0.325, metadata.VoxelXSize);
                Assert.Equal(0.325, metadata.VoxelYSize);
                Assert.Equal(2.5, metadata.VoxelZSize);

                var maxMetadata = reader.GetImageMetadata(new DatasetPosition(2, "S1", "P1", Tuple.Create(1, 1), 1, 1, null, ImageType.MaximumProjectionZ));
                // The projection is a single plane, keeps the XY voxel size and has no Z size.
                Assert.Equal(1, maxMetadata.ImageSize.Planes);
                Assert.Equal(0.325, maxMetadata.VoxelXSize);
                Assert.Null(maxMetadata.VoxelZSize);

                // A channel that the stack does not hold is not read, and reading the experiment
                // again finds its first time point anew.
                Assert.False(reader.GetChannelAt(new DatasetPosition(1, "S1", "P1", Tuple.Create(1, 1), 1, 1, 2, ImageType.Raw), data));
                reader.InitializeReading(_experimentDirectory);
                Assert.NotNull(reader.GetImageMetadata(new DatasetPosition(1, "S1", "P1", Tuple.Create(1, 1), 1, 1, null, ImageType.Raw)));
            }
            finally
            {
                // The culture is restored in finally even when an assertion fails, so later tests
                // run under the culture they started with.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void AFailedWriteEndsTheSavingAndLeavesTheImageUnsaved()
        {
            // A file stands where the experiment folder should be made.
            File.WriteAllText(_experimentDirectory, "");
            try
            {
                var buffer = new ImageBuffer(1, ImageIORig.Width * ImageIORig.Height * 2);
                buffer.Initialize(ImageIORig.Metadata(1, 1, 1, "GFP"), true, 1, false);
                var saver = new ImageSaver(buffer);
                saver.StartSavingImages(_experimentDirectory, "[P]_[S]", "[CH]_[T]", Format, "None", false);
                ImageIORig.Write(buffer, 0, 1, ImageIORig.Frame(1, 0, 1, 1));

                // The wait returns even though creating the folder failed.
                saver.WaitSavingComplete();

                Assert.False(buffer.HasSavedAllImages());
            }
            finally
            {
                // Dispose only removes a directory, so the file standing in its place is deleted
                // here.
                File.Delete(_experimentDirectory);
            }
        }

        [Fact]
        public void ValidatorsRefuseUnknownFormatInvalidNamesAndJetrawWithoutItsLibraries()
        {
            // Each validator returns null when the input is valid and a message otherwise.
            Assert.Equal("Format 'TIFF Image' is not supported.", ImageSaver.ValidateFormat("TIFF Image"));
            Assert.Equal("Directory name must not contain channel name, remove '[CH]' string.", ImageSaver.ValidateDirectory(Format, "[P]_[S]_[CH]", "[CH]_[T]"));
            Assert.Equal("File name must not contain plane, remove '[Z]' string.", ImageSaver.ValidateFile(Format, "[CH]_[T]_[Z]", "[P]_[S]"));
            Assert.Equal("File name cannot contain invalid characters.", ImageSaver.ValidateFile(Format, "[CH]_[T]/x", "[P]_[S]"));
            Assert.Null(ImageSaver.ValidateCompression(Format, "ZIP"));

            Assert.Equal("Jetraw compression is not installed.", ImageSaver.ValidateCompression(Format, "Jetraw"));
            OMETiffStackWriter.InitializeJetraw(true, "camera", "licence");
            // The message is unchanged after InitializeJetraw, so initializing with a camera name
            // and a licence is not enough while the Jetraw libraries are missing.
            Assert.Equal("Jetraw compression is not installed.", ImageSaver.ValidateCompression(Format, "Jetraw"));
        }

        [Fact]
        public void BufferAwareProviderServesBufferedImagesBeforeTheyAreSaved()
        {
            // A ring of 4 images: four writes fill it, and a fifth is refused because no saver
            // drains it.
            var buffer = new ImageBuffer(4, ImageIORig.Width * ImageIORig.Height * 2);
            buffer.Initialize(ImageIORig.Metadata(1, 2, 1, "GFP"), true, 2, false);
            var reader = ImageReaderUtils.GetReader(Format);
            reader.InitializeReading(_experimentDirectory);
            var provider = new ImageBufferAwareProvider(buffer, reader);
            var plane1 = new DatasetPosition(1, "S1", "P1", Tuple.Create(1, 1), 1, 1, 0, ImageType.Raw);

            // Nothing is buffered yet and the folder holds nothing, so neither source has the
            // image.
            Assert.False(provider.HasChannel(plane1));
            ImageIORig.Write(buffer, 0, 1, ImageIORig.Frame(1, 0, 1, 1));

            var data = new byte[ImageIORig.Width * ImageIORig.Height * 2];
            Assert.False(buffer.IsSaved(plane1));
            // The image is served from the buffer, because it has not been saved.
            Assert.True(provider.HasChannel(plane1));
            Assert.True(provider.GetChannelAt(plane1, data));
            Assert.Equal(ImageIORig.Frame(1, 0, 1, 1), ImageIORig.ToPixels(data));
            // The provider hands back the buffer's own metadata object.
            Assert.Same(buffer.Metadata, provider.GetImageMetadata(plane1));
            // Plane 2 has not been written yet.
            Assert.False(provider.HasChannel(plane1.SetPlane(2)));

            // An image is signalled once it can be read, and one that the full ring refuses is not.
            Assert.True(buffer.ImageArrived.IsSet);
            // Planes 2 to 4 take the three free slots of the ring.
            for (int plane = 2; plane <= 4; plane++)
                ImageIORig.Write(buffer, 0, 1, ImageIORig.Frame(1, 0, 1, plane));
            // The signal is cleared so that only the refused fifth write could set it again.
            buffer.ImageArrived.Reset();
            // Assert.Throws passes only when the thrown type is exactly Exception.
            Assert.Throws<Exception>(() => ImageIORig.Write(buffer, 0, 1, ImageIORig.Frame(1, 0, 1, 5)));
            Assert.False(buffer.ImageArrived.IsSet);
        }
    }
}
