/*
 * Keeps one display's channel rows, view transform and composed bitmap in step with the underlying
 * ImageDisplay. Update refreshes the model and rebuilds the rows, refitting the view, only when
 * the layout version changes. It then refreshes the rows and position text, renders, and raises
 * Updated last so listeners see the finished state. Render builds an opaque BGRA image by adding
 * each shown channel in its colour, and it skips all work when nothing that affects the pixels has
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ImageViewer.Models;
using ImageViewer.UI.Models;
using SoftwareCommon.UI.Core;

namespace ImageViewer.UI
{
    /// <summary>
    /// View model of one display: its channel rows, the view transform, and the bitmap that shows
    /// every shown channel in its colour, scaled from its minimum (black) to its maximum (full
    /// colour), the channels added together. Update is polled on the UI thread.
    /// </summary>
    public class ImageDisplayViewModel : BaseViewModel
    {
        /// <summary>
        /// Starting at -1 makes the first Update with metadata rebuild the rows, as long as the
        /// display's layout version is not itself -1.
        /// </summary>
        private int _layoutVersion = -1;
        /// <summary>
        /// Holds the layout version followed by five numbers per channel; an equal list on the next
        /// Render means the bitmap is already current.
        /// </summary>
        private List<int> _renderedState = new List<int>();
        /// <summary>
        /// A BGRA buffer of width * height * 4 bytes, reused across renders and reallocated only
        /// when the image size changes.
        /// </summary>
        private byte[] _pixels;
        private WriteableBitmap _bitmap;
        private string _positionText;
        private bool _isHistogramVisible;

        public ImageDisplayViewModel(ImageDisplay imageDisplay)
        {
            ImageDisplay = imageDisplay;
        }

        /// <summary>
        /// Raised after every Update, so overlays can follow the display.
        /// </summary>
        public event EventHandler Updated;

        public ImageDisplay ImageDisplay { get; }

        public ViewTransform ViewTransform { get; } = new ViewTransform();

        public ObservableCollection<ChannelInfoViewModel> Channels { get; } = new ObservableCollection<ChannelInfoViewModel>();

        public WriteableBitmap Bitmap
        {
            get { return _bitmap; }
            private set { SetProperty(nameof(Bitmap), ref _bitmap, value); }
        }

        /// <summary>
        /// Time point, position, settings, plane and view shown.
        /// </summary>
        public string PositionText
        {
            get { return _positionText; }
            private set { SetProperty(nameof(PositionText), ref _positionText, value); }
        }

        public bool IsHistogramVisible
        {
            get { return _isHistogramVisible; }
            set { SetProperty(nameof(IsHistogramVisible), ref _isHistogramVisible, value); }
        }

        public void Update()
        {
            ImageDisplay.Update();

            var metadata = ImageDisplay.Metadata;
            if (metadata != null && ImageDisplay.LayoutVersion != _layoutVersion)
            {
                _layoutVersion = ImageDisplay.LayoutVersion;
                // ChannelData and ChannelStats are indexed by the same channel number, so each
                // needs at least as many entries as there are channel names.
                Channels.Clear();
                for (int c = 0; c < metadata.ChannelNames.Count; c++)
                    Channels.Add(new ChannelInfoViewModel(c, ImageDisplay, metadata, ImageDisplay.ChannelData[c], ImageDisplay.ChannelStats[c]));
                ViewTransform.UpdateImageSize(metadata.ImageSize.Width, metadata.ImageSize.Height);
            }

            // Render reads Show, ColorLUT, Min and Max from the rows, so the rows are refreshed
            // before it runs.
            UpdateChannels();
            Render();
            Updated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Shows the pixel values under the mouse, given in image pixels from the top-left corner.
        /// </summary>
        public void ShowPixelInfo(double x, double y)
        {
            var imageSize = ImageDisplay.Metadata?.ImageSize;
            if (imageSize == null || x < 0 || y < 0 || x >= imageSize.Width || y >= imageSize.Height)
            {
                HidePixelInfo();
                return;
            }

            // Coordinates are truncated and then shifted by one: a mouse at (10.7, 3.2) is passed
            // as (11, 4).
            foreach (var channel in Channels)
                channel.ShowPixelIntensity((int)x + 1, (int)y + 1);
            UpdateChannels();
        }

        public void HidePixelInfo()
        {
            foreach (var channel in Channels)
                channel.HidePixelIntensity();
        }

        public void SwitchView()
        {
            ImageDisplay.SwitchView();
        }

        private void UpdateChannels()
        {
            var datasetPosition = ImageDisplay.DatasetPosition;
            for (int c = 0; c < Channels.Count; c++)
                Channels[c].Update(datasetPosition.SetChannel(c));
            // Stays null until the first layout has created rows.
            PositionText = Channels.Count == 0 ? null :
                $"Time point {datasetPosition.TimePoint}, {datasetPosition.Position} ({datasetPosition.SettingsProfile}), plane {datasetPosition.Plane}, view {datasetPosition.View}";
        }

        private void Render()
        {
            var imageSize = ImageDisplay.Metadata?.ImageSize;
            if (imageSize == null || Channels.Count == 0)
                return;

            // With two channels, the list has 11 entries: the layout version, then data version,
            // shown flag, colour, minimum and maximum for each channel.
            var state = new List<int> { _layoutVersion };
            for (int c = 0; c < Channels.Count; c++)
            {
                var channel = Channels[c];
                state.AddRange(new[] { ImageDisplay.ChannelData[c].Version, channel.Show ? 1 : 0, (int)channel.ColorLUT, channel.Min, channel.Max });
            }
            if (Bitmap != null && state.SequenceEqual(_renderedState))
                return;
            // Stored before drawing, so a later call with the same state returns at the check
            // above.
            _renderedState = state;

            int width = imageSize.Width, height = imageSize.Height, bytesPerPixel = imageSize.BytesPerPixel;
            // A new bitmap is only made when the size changes; otherwise the existing one is
            // overwritten in place.
            if (Bitmap == null || Bitmap.PixelWidth != width || Bitmap.PixelHeight != height)
            {
                _pixels = new byte[width * height * 4];
                Bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
            }

            // Opaque black, then each shown channel added with saturation.
            for (int i = 0; i < _pixels.Length; i += 4)
            {
                _pixels[i] = 0;
                _pixels[i + 1] = 0;
                _pixels[i + 2] = 0;
                _pixels[i + 3] = 255;
            }

            for (int c = 0; c < Channels.Count; c++)
            {
                var channel = Channels[c];
                var channelData = ImageDisplay.ChannelData[c];
                if (!channel.Show || !channelData.IsDefined)
                    continue;

                var rgb = channel.ColorLUT.ToRgb();
                // A floor of 1 avoids dividing by zero when Max is not above Min.
                int min = channel.Min, range = Math.Max(1, channel.Max - channel.Min);
                var data = channelData.Data;
                for (int p = 0; p < width * height; p++)
                {
                    // 16-bit data uses two bytes per pixel, low byte first.
                    int value = bytesPerPixel == 2 ? data[2 * p] | data[2 * p + 1] << 8 : data[p];
                    // For Min 100 and Max 1100, a value of 600 gives (500 * 255) / 1000 = 127.
                    // Values at or below Min give 0 and leave the pixel untouched.
                    int level = Math.Max(0, Math.Min(255, (value - min) * 255 / range));
                    if (level == 0)
                        continue;
                    // The buffer order is blue, green, red, so Item3 goes first. Sums are capped
                    // at 255; for example, two channels each adding 200 to green give 255.
                    _pixels[4 * p] = (byte)Math.Min(255, _pixels[4 * p] + level * rgb.Item3 / 255);
                    _pixels[4 * p + 1] = (byte)Math.Min(255, _pixels[4 * p + 1] + level * rgb.Item2 / 255);
                    _pixels[4 * p + 2] = (byte)Math.Min(255, _pixels[4 * p + 2] + level * rgb.Item1 / 255);
                }
            }

            // The stride is one row of BGRA bytes, width * 4.
            Bitmap.WritePixels(new Int32Rect(0, 0, width, height), _pixels, width * 4, 0);
        }
    }
}
