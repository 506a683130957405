using System;
using System.Collections.Generic;
using System.Linq;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;

namespace ImageViewer.Models
{
    /// <summary>
    /// One display of the viewer: the dataset position shown, the channel data and statistics read
    /// there, and the cache of channel display settings. The camera and remote commands set the
    /// position, the provider and reset the cache from their own threads; Update reads the images
    /// on the UI thread.
    /// </summary>
    public class ImageDisplay
    {
        private readonly object _objectLock = new object();
        private readonly Dictionary<Tuple<string, string>, ChannelDisplaySettings> _channelDisplaySettingsCache = new Dictionary<Tuple<string, string>, ChannelDisplaySettings>();
        private DatasetPosition _datasetPosition = DefaultDatasetPosition;
        private bool _isFollowingAcquisition = true;
        private IImageProvider _imageProvider;
        private int _modifiedVersion;

        private List<ChannelData> _channelData = new List<ChannelData>();
        private List<ChannelStats> _channelStats = new List<ChannelStats>();
        private IImageProvider _layoutImageProvider;
        private IImageProvider _loadedImageProvider;
        private DatasetPosition _loadedDatasetPosition;
        private int _loadedAcquisitionVersion;

        /// <summary>
        /// The position a display starts at and returns to when a new series starts; from there it
        /// follows the newest acquired image.
        /// </summary>
        public static DatasetPosition DefaultDatasetPosition { get; } = new DatasetPosition(1, null, null, Tuple.Create(1, 1), 1, 1, null, ImageType.Raw);

        /// <summary>
        /// The position shown, without a channel. While the display follows the acquisition, Update
        /// moves it to the newest image of its view. Setting the default position, or changing only
        /// the view, keeps following; setting any other position stops it.
        /// </summary>
        public DatasetPosition DatasetPosition
        {
            get { lock (_objectLock) return _datasetPosition; }
            set
            {
                lock (_objectLock)
                {
                    _isFollowingAcquisition = value.Equals(DefaultDatasetPosition) ||
                                              (_isFollowingAcquisition && value.SetView(_datasetPosition.View).Equals(_datasetPosition));
                    _datasetPosition = value;
                }
            }
        }

        public IImageProvider ImageProvider
        {
            get { lock (_objectLock) return _imageProvider; }
            set { lock (_objectLock) _imageProvider = value; }
        }

        /// <summary>
        /// Grows on every change of the display settings cache.
        /// </summary>
        public int ModifiedVersion
        {
            get { lock (_objectLock) return _modifiedVersion; }
        }

        /// <summary>
        /// Metadata of the stack whose channels the display holds; null until an image was found.
        /// It is replaced when the image size, the channels, the settings profile or the provider
        /// change, and then LayoutVersion grows and ChannelData and ChannelStats are new lists.
        /// </summary>
        public ImageMetadata Metadata { get; private set; }

        public int LayoutVersion { get; private set; }

        public IReadOnlyList<ChannelData> ChannelData => _channelData;

        public IReadOnlyList<ChannelStats> ChannelStats => _channelStats;

        public ChannelDisplaySettings GetChannelDisplaySettingsFromCache(string settingsProfile, string channelName)
        {
            lock (_objectLock)
                return _channelDisplaySettingsCache.TryGetValue(Tuple.Create(settingsProfile, channelName), out var settings) ? settings : null;
        }

        public void UpdateChannelDisplaySettingsInCache(string settingsProfile, ChannelDisplaySettings settings)
        {
            lock (_objectLock)
            {
                _channelDisplaySettingsCache[Tuple.Create(settingsProfile, settings.Name)] = settings;
                _modifiedVersion++;
            }
        }

        /// <summary>
        /// Forgets all display settings; channels start again from their defaults.
        /// </summary>
        public void ResetChannelDisplaySettingsCache()
        {
            lock (_objectLock)
            {
                _channelDisplaySettingsCache.Clear();
                _modifiedVersion++;
            }
        }

        /// <summary>
        /// Forgets only the colours, so channels take their acquisition colour again and keep their
        /// range.
        /// </summary>
        public void ResetChannelColorCache()
        {
            lock (_objectLock)
            {
                foreach (var key in _channelDisplaySettingsCache.Keys.ToList())
                    _channelDisplaySettingsCache[key] = _channelDisplaySettingsCache[key].SetColorLUT(null);
                _modifiedVersion++;
            }
        }

        /// <summary>
        /// Moves to the next view that holds images, after the last one back to the first.
        /// </summary>
        public void SwitchView()
        {
            var views = ImageProvider?.GetDatasetSize().Views;
            if (views == null || views.Count < 2)
                return;

            lock (_objectLock)
            {
                var next = views.FirstOrDefault(v => v > _datasetPosition.View);
                DatasetPosition = _datasetPosition.SetView(next == 0 ? views[0] : next);
            }
        }

        /// <summary>
        /// Follows the newest image if the display does, and reads each channel at the position
        /// again when the position, the provider or the acquired images changed.
        /// </summary>
        public void Update()
        {
            IImageProvider imageProvider;
            DatasetPosition datasetPosition;
            bool isFollowing;
            lock (_objectLock)
            {
                imageProvider = _imageProvider;
                datasetPosition = _datasetPosition;
                isFollowing = _isFollowingAcquisition;
            }

            if (imageProvider == null)
                return;

            var imageBuffer = (imageProvider as ImageBufferAwareProvider)?.ImageBuffer;
            var bufferMetadata = imageBuffer?.Metadata;
            if (isFollowing && bufferMetadata != null)
            {
                var lastAcquired = imageBuffer.GetLastAcquired(bufferMetadata.ImageType, datasetPosition.View);
                lock (_objectLock)
                {
                    if (lastAcquired != null && ReferenceEquals(_datasetPosition, datasetPosition))
                        _datasetPosition = lastAcquired.SetChannel(null);
                    datasetPosition = _datasetPosition;
                }
            }

            var metadata = imageProvider.GetImageMetadata(datasetPosition);
            if (metadata != null && IsNewLayout(imageProvider, metadata))
            {
                var length = metadata.ImageSize.Width * metadata.ImageSize.Height * metadata.ImageSize.BytesPerPixel;
                _channelData = metadata.ChannelNames.Select(n => new ChannelData(length)).ToList();
                _channelStats = metadata.ChannelNames.Select(n => new ChannelStats()).ToList();
                _layoutImageProvider = imageProvider;
                _loadedDatasetPosition = null;
                Metadata = metadata;
                LayoutVersion++;
            }

            if (Metadata == null)
                return;

            var acquisitionVersion = imageBuffer?.ImageAcquisitionVersion ?? 0;
            if (imageProvider == _loadedImageProvider && datasetPosition.Equals(_loadedDatasetPosition) && acquisitionVersion == _loadedAcquisitionVersion)
                return;

            var imageSize = Metadata.ImageSize;
            for (int c = 0; c < _channelData.Count; c++)
            {
                _channelData[c].Load(imageProvider, datasetPosition.SetChannel(c));
                _channelStats[c].Update(_channelData[c], imageSize.Width * imageSize.Height, imageSize.BytesPerPixel);
            }

            _loadedImageProvider = imageProvider;
            _loadedDatasetPosition = datasetPosition;
            _loadedAcquisitionVersion = acquisitionVersion;
        }

        private bool IsNewLayout(IImageProvider imageProvider, ImageMetadata metadata)
        {
            return Metadata == null ||
                   imageProvider != _layoutImageProvider ||
                   !Metadata.ImageSize.Equals(metadata.ImageSize) ||
                   Metadata.SettingsProfile != metadata.SettingsProfile ||
                   !Metadata.ChannelNames.SequenceEqual(metadata.ChannelNames) ||
                   !Metadata.ChannelColors.SequenceEqual(metadata.ChannelColors);
        }
    }
}
