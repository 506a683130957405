/*
 * Keeps one channel's display state in step with shared sources: display settings from a
 * per-profile cache, channel statistics, raw pixel data and, when the provider exposes an image
 * buffer, acquisition and save progress. Each source carries a version number, and the view model
 * remembers the last version it saw. Update polls the sources in a fixed order and raises change
 * notifications only when a version or the dataset position has moved on. Settings are immutable
 * values: an edit builds a new settings object, writes it to the cache, then notifies the
 * properties that differ.
 */
using System;
using System.Collections.Generic;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using ImageViewer.Models;
using ImageViewer.UI.Models;
using SoftwareCommon.UI.Core;

namespace ImageViewer.UI {
    public class ChannelInfoViewModel : BaseViewModel {
        private readonly ImageDisplay _imageDisplay;
        /// <summary>
        /// Starts at -1 so the constructor's call to UpdateDisplaySettings loads settings from the
        /// cache, unless ModifiedVersion itself equals -1.
        /// </summary>
        private int _imageDisplayVersion = -1;
        private readonly ImageBuffer _imageBuffer;
        /// <summary>
        /// Both buffer versions start at -1 so the first UpdatePercentages call computes
        /// percentages instead of matching the unset state, unless the buffer also reports -1.
        /// </summary>
        private int _imageBufferAcquisitionVersion = -1;
        private int _imageBufferSavedVersion = -1;
        private DatasetPosition _percentagesDatasetPosition;
        private readonly int _channelIndex;
        private int _channelDataVersion;
        private int _statsVersion;
        /// <summary>
        /// Mouse position in 1-based pixel coordinates; UpdatePixelIntensity subtracts one from
        /// each before indexing, so the default (1,1) points at the first pixel.
        /// </summary>
        private Tuple<int,int> _mouseCoordinates = new Tuple<int, int>(1,1);
        /// <summary>
        /// Marks a pending pixel-intensity refresh; it is cleared only after a value has been read
        /// or the readout is hidden.
        /// </summary>
        private bool _needUpdatePixelIntensity;
        private DatasetPosition _availabilityDatasetPosition;
        private ChannelDisplaySettings _displaySettings;
        private string _minEdit;
        private string _maxEdit;
        private double _percentAcquired;
        private double _percentSaved;
        private bool _isPixelIntensityVisible;
        private string _pixelIntensity;
        private bool _isAvailable;


        /// <summary>
        /// The stats and data versions are recorded up front so the first Update does not report
        /// them as changed. _imageBuffer stays null unless the provider is an
        /// ImageBufferAwareProvider, which makes HasPercentage false and UpdatePercentages a no-op.
        /// </summary>
        public ChannelInfoViewModel(int channelIndex, ImageDisplay imageDisplay, ImageMetadata metadata, ChannelData channelData, ChannelStats stats) {
            _imageDisplay = imageDisplay;
            _channelIndex = channelIndex;
            Metadata = metadata;
            Stats = stats;
            ChannelData = channelData;

            _statsVersion = stats.Version;
            _channelDataVersion = channelData.Version;

            UpdateDisplaySettings();

            if (imageDisplay.ImageProvider is ImageBufferAwareProvider imageBufferAwareProvider) {
                _imageBuffer = imageBufferAwareProvider.ImageBuffer;
            }

            // Each text field is registered with its validator and names the other field as
            // related, because each check compares against the other bound.
            RegisterProperty(nameof(MinEdit), ValidateMinEdit, new List<string>{nameof(MaxEdit)});
            RegisterProperty(nameof(MaxEdit), ValidateMaxEdit, new List<string>{nameof(MinEdit)});
        }


        public ChannelDisplaySettings DisplaySettings {
            get { return _displaySettings; }
            private set {
                // Equal settings end the setter here. This is also what stops the MinEdit and
                // MaxEdit assignments below from looping back into this setter with the same
                // value.
                if (_displaySettings?.Equals(value) ?? false) {
                    return;
                }
                // The cache is written before the field, so it already holds the new settings when
                // the notifications below fire.
                _imageDisplay.UpdateChannelDisplaySettingsInCache(Metadata.SettingsProfile, value);
                // Each field of the old settings is compared with the new one, and only differing
                // properties are announced; with no previous settings, the null-conditional
                // comparisons differ for each field that has a value.
                var oldDisplaySettings = _displaySettings;
                SetProperty(nameof(DisplaySettings), ref _displaySettings, value);
                if (oldDisplaySettings?.Name != _displaySettings.Name) {
                    OnPropertyChanged(nameof(Name));
                }
                if (oldDisplaySettings?.ColorLUT != _displaySettings.ColorLUT) {
                    OnPropertyChanged(nameof(ColorLUT));
                }
                if (oldDisplaySettings?.Show != _displaySettings.Show) {
                    OnPropertyChanged(nameof(Show));
                }
                // Toggling autoscale switches where Min, Max and their text mirrors read from, so
                // all four are announced.
                if (oldDisplaySettings?.Autoscale != _displaySettings.Autoscale) {
                    OnPropertyChanged(nameof(Autoscale));
                    OnPropertyChanged(nameof(Min));
                    OnPropertyChanged(nameof(Max));
                    OnPropertyChanged(nameof(MinEdit));
                    OnPropertyChanged(nameof(MaxEdit));
                }
                if (oldDisplaySettings?.Min != _displaySettings.Min) {
                    OnPropertyChanged(nameof(Min));
                }
                if (oldDisplaySettings?.Max != _displaySettings.Max) {
                    OnPropertyChanged(nameof(Max));
                }
                // Rewrites the text mirrors from the new settings so the boxes follow changes made
                // elsewhere; while autoscaling, the MinEdit and MaxEdit setters ignore the
                // assignment.
                if (MinEdit != _displaySettings.Min.ToString()) {
                    MinEdit = _displaySettings.Min.ToString();
                }
                if (MaxEdit != _displaySettings.Max.ToString()) {
                    MaxEdit = _displaySettings.Max.ToString();
                }
            }
        }

        public ImageColorLUT ColorLUT {
            // Reads the nullable ColorLUT directly; UpdateDisplaySettings fills in the metadata
            // channel colour whenever the cached settings lack one.
            get { return _displaySettings.ColorLUT.Value; }
            set {
                if (_displaySettings.ColorLUT == value) {
                    return;
                }
                DisplaySettings = _displaySettings.SetColorLUT(value);
            }
        }

        public bool Show {
            get { return _displaySettings.Show; }
            set {
                if (_displaySettings.Show == value) {
                    return;
                }
                DisplaySettings = _displaySettings.SetShow(value);
            }
        }

        public bool Autoscale {
            get { return _displaySettings.Autoscale; }
            set {
                if (_displaySettings.Autoscale == value) {
                    return;
                }

                DisplaySettings = _displaySettings.SetAutoscale(value);
            }
        }

        public int Min {
            get {
                // With autoscale off, the stored setting wins; with it on, the value comes from
                // the channel stats, or is 0 while the stats are undefined. The setter is ignored
                // under autoscale.
                if (!Autoscale) {
                    return _displaySettings.Min;
                }
                if (!Stats.IsDefined) {
                    return 0;
                }
                return Stats.MinPixelValue;
            }
            set {
                if (Autoscale) {
                    return;
                }
                DisplaySettings = _displaySettings.SetMin(value);
            }
        }

        public int Max {
            get {
                if (!Autoscale) {
                    return _displaySettings.Max;
                }
                if (!Stats.IsDefined) {
                    // 65535 is the fallback top while the stats are undefined, the largest value a
                    // two-byte pixel holds.
                    return 65535;
                }
                return Stats.MaxPixelValue;
            }
            set {
                if (Autoscale) {
                    return;
                }
                DisplaySettings = _displaySettings.SetMax(value);
            }
        }

        public string MinEdit {
            get {
                if (!Autoscale) {
                    return _minEdit;
                }
                return Min.ToString();
            }
            set {
                // The raw text is stored even when invalid, so the validator can report on it;
                // only text that passes ValidateMinEdit is parsed into the settings. Example: with
                // Max 1000, "abc" and "1200" stay as text with ValidateMinEdit returning a
                // message, while "300" sets Min to 300.
                if (Autoscale) {
                    return;
                }
                SetProperty(nameof(MinEdit), ref _minEdit, value);
                if (ValidateMinEdit() == null) {
                    DisplaySettings = _displaySettings.SetMin(int.Parse(_minEdit));
                }
            }
        }

        public string MaxEdit {
            get {
                if (!Autoscale) {
                    return _maxEdit;
                }
                return Max.ToString();
            }
            set {
                if (Autoscale) {
                    return;
                }
                // Same pattern as MinEdit: the text is kept, and the settings change only when
                // ValidateMaxEdit returns null.
                SetProperty(nameof(MaxEdit), ref _maxEdit, value);
                if (ValidateMaxEdit() == null) {
                    DisplaySettings = _displaySettings.SetMax(int.Parse(_maxEdit));
                }
            }
        }


        private ImageMetadata Metadata { get; }

        public string Name {
            // The name comes from the metadata by channel index, not from the settings' own Name;
            // it is also the cache key used in UpdateDisplaySettings.
            get { return Metadata.ChannelNames[_channelIndex]; }
        }

        public ImageSize ImageSize {
            get { return Metadata.ImageSize; }
        }

        public ChannelStats Stats { get; }

        public int MaxPixelValue {
            get { return Stats.MaxPixelValue; }
        }

        private ChannelData ChannelData { get; }


        public bool IsAvailable {
            get { return _isAvailable; }
            set {
                if (_isAvailable == value) {
                    return;
                }
                SetProperty(nameof(IsAvailable), ref _isAvailable, value);
            }
        }

        public bool HasPercentage {
            // True only when the constructor found an image buffer on the provider.
            get { return _imageBuffer != null; }
        }
        
        public double PercentAcquired {
            get { return _percentAcquired; }
            private set {
                if (_percentAcquired == value) {
                    return;
                }
                SetProperty(nameof(PercentAcquired), ref _percentAcquired, value);
            }
        }

        public double PercentSaved {
            get { return _percentSaved; }
            private set {
                if (_percentSaved == value) {
                    return;
                }
                SetProperty(nameof(PercentSaved), ref _percentSaved, value);
            }
        }

        public bool IsPixelIntensityVisible {
            get { return _isPixelIntensityVisible; }
            private set {
                if (_isPixelIntensityVisible == value) {
                    return;
                }
                SetProperty(nameof(IsPixelIntensityVisible), ref _isPixelIntensityVisible, value);
            }
        }

        public string PixelIntensity {
            get { return _pixelIntensity; }
            private set { SetProperty(nameof(PixelIntensity), ref _pixelIntensity, value); }
        }



        /// <summary>
        /// Order matters. Availability is checked before the percentages because the fallback
        /// percentages depend on IsAvailable. UpdateChannelData runs before UpdatePixelIntensity
        /// because it can raise the refresh flag that the latter consumes.
        /// </summary>
        public void Update(DatasetPosition datasetPosition) {
            CheckAvailable(datasetPosition);
            UpdateDisplaySettings();
            UpdateChannelData();
            UpdateChannelStats();
            UpdatePercentages(datasetPosition);
            UpdatePixelIntensity();
        }

        private void CheckAvailable(DatasetPosition datasetPosition) {
            // Skips the provider query only when the position is unchanged and the channel was
            // already available; an unavailable channel is re-queried on every Update, so a later
            // HasChannel result can make it available at the same position.
            if (datasetPosition.Equals(_availabilityDatasetPosition) && IsAvailable) {
                return;
            }
            _availabilityDatasetPosition = datasetPosition;
            IsAvailable = _imageDisplay.ImageProvider.HasChannel(datasetPosition);
        }

        private void UpdateDisplaySettings() {
            if (_imageDisplay.ModifiedVersion == _imageDisplayVersion) {
                return;
            }
            _imageDisplayVersion = _imageDisplay.ModifiedVersion;
            // Settings are looked up by profile and channel name. Missing settings get defaults
            // built from the metadata colour and pixel depth, and cached settings without a colour
            // get the metadata colour filled in.
            var displaySettings = _imageDisplay.GetChannelDisplaySettingsFromCache(Metadata.SettingsProfile, Name);
            var channelColor = ImageColorLUTExtensions.FromColor(Metadata.ChannelColors[_channelIndex]);
            if (displaySettings == null) {
                displaySettings = new ChannelDisplaySettings(Name, channelColor, ImageSize.BytesPerPixel);
            } else if (!displaySettings.ColorLUT.HasValue) {
                displaySettings = displaySettings.SetColorLUT(channelColor);
            }
            DisplaySettings = displaySettings;
        }

        public void UpdateChannelData() {
            if (ChannelData.Version == _channelDataVersion) {
                return;
            }
            _channelDataVersion = ChannelData.Version;
            // A data change schedules a new readout only while one is shown; a hidden readout
            // stays hidden.
            if (IsPixelIntensityVisible) {
                _needUpdatePixelIntensity = true;
            }
        }

        public void UpdateChannelStats() {
            if (Stats.Version == _statsVersion) {
                return;
            }
            _statsVersion = Stats.Version;
            OnPropertyChanged(nameof(Stats));
            OnPropertyChanged(nameof(MaxPixelValue));
            // In autoscale mode, Min and Max come from the stats, so their values and text mirrors
            // are announced again when the stats change.
            if (Autoscale) {
                OnPropertyChanged(nameof(Min));
                OnPropertyChanged(nameof(Max));
                OnPropertyChanged(nameof(MinEdit));
                OnPropertyChanged(nameof(MaxEdit));
            }
        }

        private void UpdatePercentages(DatasetPosition datasetPosition) {
            if (_imageBuffer == null) {
                return;
            }
            // Recomputes only when either buffer version or the dataset position has changed since
            // the last run.
            if (_imageBuffer.ImageAcquisitionVersion == _imageBufferAcquisitionVersion &&
                _imageBuffer.ImageSavedVersion == _imageBufferSavedVersion &&
                datasetPosition.Equals(_percentagesDatasetPosition))
            {
                return;
            } 
            _imageBufferAcquisitionVersion = _imageBuffer.ImageAcquisitionVersion;
            _imageBufferSavedVersion = _imageBuffer.ImageSavedVersion;
            _percentagesDatasetPosition = datasetPosition;

            // When the buffer's metadata matches this position, the percentages are counts over
            // Planes × Views. Example: 10 planes and 2 views give 20 images, so 5 acquired and 4
            // saved give 25 and 20 percent. Otherwise the channel counts as complete if available
            // and as empty if not.
            if (_imageBuffer.Metadata?.IsMetadataForPosition(datasetPosition) ?? false) {
                int imagesPerChannel = _imageBuffer.Metadata.ImageSize.Planes * _imageBuffer.Metadata.ImageSize.Views;
                int imagesAcquired = _imageBuffer.GetAcquiredImageCount(datasetPosition.Channel.Value);
                int imagesSaved = _imageBuffer.GetSavedImageCount(datasetPosition.Channel.Value);
                // A zero image count returns before dividing and keeps the previous percentages;
                // the versions are already recorded, so nothing is recomputed until a version or
                // the position changes.
                if (imagesPerChannel == 0) {
                    return;
                }
                PercentAcquired = (double) imagesAcquired/imagesPerChannel*100;
                PercentSaved = (double) imagesSaved/imagesPerChannel*100;
            } else {
                if (IsAvailable) {
                    PercentAcquired = 100;
                    PercentSaved = 100;
                } else {
                    PercentAcquired = 0;
                    PercentSaved = 0;
                }
            }
        }

        private void UpdatePixelIntensity() {
            if (!_needUpdatePixelIntensity) {
                return;
            }
            // Without data the flag stays set, so the readout is retried on the next Update.
            if (!ChannelData.IsDefined) {
                return;
            }
            int x = _mouseCoordinates.Item1 - 1;
            int y = _mouseCoordinates.Item2 - 1;
            // Byte offset = (y·Width + x)·BytesPerPixel. Example: Width 512, 2 bytes, x 3, y 1
            // gives 1030. A one-byte pixel is read as one byte.
            int offset = y * ImageSize.BytesPerPixel * ImageSize.Width + x * ImageSize.BytesPerPixel;
            // Two-byte pixels are read as a UInt16 in the machine's byte order; any other depth
            // reads a single byte.
            int pixelIntensity = ImageSize.BytesPerPixel == 2 ? BitConverter.ToUInt16(ChannelData.Data, offset) : ChannelData.Data[offset];
            PixelIntensity = pixelIntensity.ToString();

            // The flag is cleared only after a successful read.
            IsPixelIntensityVisible = true;
            _needUpdatePixelIntensity = false;
        }

        /// <summary>
        /// Only records coordinates and requests a refresh; the value itself is read during the
        /// next Update, in UpdatePixelIntensity.
        /// </summary>
        public void ShowPixelIntensity(int mouseX, int mouseY) {
            var newMouseCoordinates = new Tuple<int,int>(mouseX, mouseY);
            if (_mouseCoordinates != newMouseCoordinates) {
                _mouseCoordinates = newMouseCoordinates;
                _needUpdatePixelIntensity = true;
            }
        }

        public void HidePixelIntensity() {
            // Clearing the flag keeps a pending refresh from making the readout visible again on
            // the next Update.
            _needUpdatePixelIntensity = false;
            IsPixelIntensityVisible = false;
        }

        /// <summary>
        /// Returns null when valid or while autoscaling, and a message otherwise. The check uses
        /// the stored Max, not the pending MaxEdit text, and Min must stay strictly below it: with
        /// Max 1000, "999" passes and "1000" fails.
        /// </summary>
        public string ValidateMinEdit() {
            if (Autoscale) {
                return null;
            }
            if (!int.TryParse(_minEdit, out int minEdit)) {
                return "Minimum must be numeric.";
            }
            if (minEdit < 0) {
                return "Minimum cannot be smaller than zero.";
            }
            if (_displaySettings.Max <= minEdit) {
                return "Minimum cannot be larger than maximum.";
            }
            return null;
        }

        public string ValidateMaxEdit() {
            if (Autoscale) {
                return null;
            }
            if (!int.TryParse(_maxEdit, out int maxEdit)) {
                return "Maximum must be numeric.";
            }
            // The upper bound is the largest value the pixel depth holds: 2 bytes give 2^16 − 1 =
            // 65535, and 1 byte gives 255.
            if (maxEdit > (int) Math.Pow(2, ImageSize.BytesPerPixel*8) - 1) {
                return "Maximum out of range.";
            }
            if (maxEdit <= _displaySettings.Min) {
                return "Maximum cannot be smaller than minimum.";
            }
            return null;
        }
    }
}
