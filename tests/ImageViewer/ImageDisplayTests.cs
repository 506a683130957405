/*
 * Drives an ImageDisplay and its ChannelInfoViewModel rows over an ImageBuffer shared with a test
 * camera. Frames are written through ImageIORig, and the display and rows are updated in the order
 * the display view model uses. The tests check plane tracking, pixel statistics, autoscale,
 * validation and caching of the manual range, and acquired and saved percentages when the dataset
 * position moves.
 */
using System.Linq;
using ImageIO.Services.ImageProviders;
using ImageViewer.Models;
using ImageViewer.UI;
using Xunit;

namespace MicroscopeTests
{
    /// <summary>
    /// The viewer's display and channel rows following the images a camera writes into its buffer,
    /// driven as the display view model drives them on every UI update.
    /// </summary>
    public class ImageDisplayTests
    {
        private const int Planes = 4;
        /// <summary>
        /// The buffer holds 2 × 4 frames of 16 × 8 16-bit pixels (256 bytes each), which is one
        /// 4-plane stack for each of the two channels.
        /// </summary>
        private readonly ImageBuffer _buffer = new ImageBuffer(2 * Planes, ImageIORig.Width * ImageIORig.Height * 2);
        private readonly ImageDisplay _display;

        public ImageDisplayTests()
        {
            var imageViewer = new ImageViewer.Models.ImageViewer();
            // The metadata describes time point 1 with 4 planes, 1 view and the channels GFP and
            // RFP.
            _buffer.Initialize(ImageIORig.Metadata(1, Planes, 1, "GFP", "RFP"), true, 2 * Planes, false);
            imageViewer.ImageProvider = new ImageBufferAwareProvider(_buffer, null);
            _display = imageViewer.SelectedDisplay;
        }

        private ChannelInfoViewModel NewChannelRow(int channel)
        {
            return new ChannelInfoViewModel(channel, _display, _display.Metadata, _display.ChannelData[channel], _display.ChannelStats[channel]);
        }

        /// <summary>
        /// The display updates first because the row reads the display's current dataset position,
        /// narrowed here to the given channel.
        /// </summary>
        private void Update(ChannelInfoViewModel row, int channel)
        {
            _display.Update();
            row.Update(_display.DatasetPosition.SetChannel(channel));
        }

        /// <summary>
        /// Every pixel is the midpoint except one min and one max, so the statistics report exactly
        /// the given bounds; for (100, 400) the other pixels are 250.
        /// </summary>
        private static ushort[] Frame(ushort min, ushort max)
        {
            var frame = Enumerable.Repeat((ushort)((min + max) / 2), ImageIORig.Width * ImageIORig.Height).ToArray();
            frame[3] = min;
            frame[7] = max;
            return frame;
        }

        [Fact]
        public void StatisticsAndAutoscaleFollowTheNewestImage()
        {
            ImageIORig.Write(_buffer, 0, 1, Frame(100, 400));
            _display.Update();

            // The first frame written to the channel is plane 1, and the next write becomes plane
            // 2.
            Assert.Equal(1, _display.DatasetPosition.Plane);
            Assert.Equal(new[] { "GFP", "RFP" }, _display.Metadata.ChannelNames);
            Assert.True(_display.ChannelStats[0].IsDefined);
            Assert.Equal(100, _display.ChannelStats[0].MinPixelValue);
            Assert.Equal(400, _display.ChannelStats[0].MaxPixelValue);
            // Nothing was written for RFP, so its statistics stay undefined.
            Assert.False(_display.ChannelStats[1].IsDefined);

            var row = NewChannelRow(0);
            Update(row, 0);
            Assert.True(row.Autoscale);
            Assert.Equal(100, row.Min);
            Assert.Equal("400", row.MaxEdit);

            ImageIORig.Write(_buffer, 0, 1, Frame(50, 900));
            Update(row, 0);
            Assert.Equal(2, _display.DatasetPosition.Plane);
            Assert.Equal(50, row.Min);
            Assert.Equal(900, row.Max);

            // Turning autoscale off resets the row to the full 16-bit range of 0 to 65535.
            row.Autoscale = false;
            Assert.Equal(0, row.Min);
            Assert.Equal("65535", row.MaxEdit);
        }

        [Fact]
        public void ManualRangeIsValidatedAndKeptInTheDisplayCache()
        {
            ImageIORig.Write(_buffer, 0, 1, Frame(100, 400));
            _display.Update();
            var row = NewChannelRow(0);
            row.Update(_display.DatasetPosition.SetChannel(0));
            row.Autoscale = false;

            row.MinEdit = "abc";
            Assert.Equal(new[] { "Minimum must be numeric." }, row.GetErrors(nameof(row.MinEdit)).Cast<string>());
            row.MaxEdit = "70000";
            Assert.Equal(new[] { "Maximum out of range." }, row.GetErrors(nameof(row.MaxEdit)).Cast<string>());
            row.MaxEdit = "900";
            row.MinEdit = "1000";
            Assert.Equal(new[] { "Minimum cannot be larger than maximum." }, row.GetErrors(nameof(row.MinEdit)).Cast<string>());
            row.MinEdit = "20";
            Assert.False(row.HasErrors);

            // A new row for the same channel takes the manual range kept by the display; after the
            // cache reset it autoscales again, to the newest max of 400.
            var newRow = NewChannelRow(0);
            Assert.False(newRow.Autoscale);
            Assert.Equal(20, newRow.Min);
            Assert.Equal(900, newRow.Max);

            _display.ResetChannelDisplaySettingsCache();
            newRow.Update(_display.DatasetPosition.SetChannel(0));
            Assert.True(newRow.Autoscale);
            Assert.Equal(400, newRow.Max);
        }

        [Fact]
        public void PercentagesFollowTheBufferAndDropAtAPositionWithoutImages()
        {
            ImageIORig.Write(_buffer, 0, 1, Frame(100, 400));
            _display.Update();
            var row = NewChannelRow(0);
            ImageIORig.Write(_buffer, 0, 1, Frame(100, 400));
            _buffer.SetSave(_display.DatasetPosition.SetChannel(0));
            Update(row, 0);
            Assert.True(row.IsAvailable);
            // Two of the channel's four planes have been acquired (50%), and one marked by SetSave
            // has been saved (25%).
            Assert.Equal(50, row.PercentAcquired);
            Assert.Equal(25, row.PercentSaved);

            _display.DatasetPosition = _display.DatasetPosition.SetTimePoint(2);
            // This frame still goes into the buffer's time point 1 stack, so time point 2 has no
            // images, and the row reports it as unavailable with zero percentages.
            ImageIORig.Write(_buffer, 0, 1, Frame(100, 400));
            Update(row, 0);
            Assert.Equal(2, _display.DatasetPosition.TimePoint);
            Assert.False(row.IsAvailable);
            Assert.Equal(0, row.PercentAcquired);
            Assert.Equal(0, row.PercentSaved);
            Assert.False(_display.ChannelStats[0].IsDefined);

            // Back at the default position, the display follows the newest image again: plane 3,
            // and three of four planes acquired (75%).
            _display.DatasetPosition = ImageDisplay.DefaultDatasetPosition;
            Update(row, 0);
            Assert.Equal(3, _display.DatasetPosition.Plane);
            Assert.True(row.IsAvailable);
            Assert.Equal(75, row.PercentAcquired);
        }
    }
}
