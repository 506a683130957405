/*
 * Keeps a fixed ring of preallocated byte buffers that holds acquired images until a saver marks
 * them saved, and indexes each image by the dataset position built from the current metadata.
 * Initialize sets up an acquisition and decides which earlier state survives. WriteImage copies
 * pixels into the next slot and registers the position. Readers query slots by position, while
 * GetNextToSave and SetSave drive the saving side. A slot is reused only once the position in it
 * is marked saved, so a writer that outruns the saver gets an exception. All shared state is
 * guarded by one lock; only the pixel copy itself runs outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ImageIO.Models;

namespace ImageIO.Services.ImageProviders
{
    public class ImageBuffer : IImageProvider
    {
        #region Fields

        /// <summary>
        /// Slot the next WriteImage fills; it advances by one after each write and wraps to 0, so
        /// with 3 slots it goes 0, 1, 2, 0.
        /// </summary>
        private int _curIndex;
        /// <summary>
        /// Expected total images for the current acquisition, set by Initialize and compared by
        /// HasAcquiredAllImages and HasSavedAllImages.
        /// </summary>
        private int _imageCount;
        private int _savedImageCount;

        private int _acquiredImageCount;

        private ImageMetadata _metadata;
        private bool _isLive;

        private readonly List<byte[]> _bufferData = new List<byte[]>();
        /// <summary>
        /// Maps each buffered position to the slot index holding its pixels; entries are dropped
        /// when their slot is overwritten or when Initialize clears them.
        /// </summary>
        private readonly Dictionary<DatasetPosition, int> _bufferLocation = new Dictionary<DatasetPosition, int>();

        /// <summary>
        /// Buffered positions in write order; the head is the oldest image and the next one evicted
        /// when the ring comes back to its slot.
        /// </summary>
        private readonly Queue<DatasetPosition> _datasetPositionHistory = new Queue<DatasetPosition>();
        /// <summary>
        /// Saved positions, including the channel-less copy of each that SetSave adds.
        /// </summary>
        private readonly HashSet<DatasetPosition> _savedDatasetPositions = new HashSet<DatasetPosition>();
        /// <summary>
        /// Latest position per (image type, zero-based view index); GetLastAcquired converts its
        /// one-based view to this key.
        /// </summary>
        private readonly Dictionary<Tuple<ImageType, int>, DatasetPosition> _lastAcquired = new Dictionary<Tuple<ImageType, int>, DatasetPosition>();

        private readonly DatasetSize _datasetSize = new DatasetSize();

        /// <summary>
        /// Image counts keyed by (channel, zero-based view), summed across views by
        /// GetAcquiredImageCount and GetSavedImageCount.
        /// </summary>
        private readonly Dictionary<Tuple<int, int>, int> _acquiredImageCountPerChannelView = new Dictionary<Tuple<int, int>, int>();
        private readonly Dictionary<Tuple<int, int>, int> _savedImageCountPerChannelView = new Dictionary<Tuple<int, int>, int>();

        /// <summary>
        /// Version counters start at -1 so the first write or save makes them 0; they only grow, so
        /// callers detect change by comparing values.
        /// </summary>
        private int _imageAcquisitionVersion = -1;
        private int _imageSavedVersion = -1;

        private readonly object _objectLock = new object();

        #endregion

        #region Constructors

        /// <summary>
        /// Allocates every slot up front; each slot must hold Width * Height * BytesPerPixel bytes
        /// of any image later written, since WriteImage fills that many bytes per slot.
        /// </summary>
        public ImageBuffer(int maxImageCount, int maxImageSize)
        {
            for (int i = 0; i < maxImageCount; i++)
            {
                _bufferData.Add(new byte[maxImageSize]);
            }

            // Set by each WriteImage; nothing here resets it.
            ImageArrived = new System.Threading.ManualResetEventSlim();
        }

        #endregion

        #region Properties

        public ImageMetadata Metadata { get { lock (_objectLock) return _metadata; } }

        public int ImageAcquisitionVersion { get { lock (_objectLock) return _imageAcquisitionVersion; } }
        public int ImageSavedVersion { get { lock (_objectLock) return _imageSavedVersion; } }

        public bool IsLive { get { lock (_objectLock) return _isLive; } }

        public System.Threading.ManualResetEventSlim ImageArrived { get; }

        #endregion

        #region Methods

        /// <summary>
        /// Starts a new acquisition. Buffered locations survive only when the previous and new
        /// acquisitions are both live, at least one location exists, the first buffered position
        /// matches the new metadata and the image size is unchanged; otherwise they are cleared.
        /// Counters and write history always reset, so kept images stay readable through their
        /// locations but are not offered again by GetNextToSave.
        /// </summary>
        public void Initialize(ImageMetadata metadata, bool newExperiment, int imageCount, bool isLive)
        {
            lock (_objectLock)
            {
                bool liveAndWasLive = _isLive && isLive;

                //Determine if buffer images location have to be deleted
                // if is Live and was live:
                //      delete the location if the images in the buffer are not for the same dimensions
                bool mustDeleteExistingLocations = false;
                if (liveAndWasLive)
                {
                    // With no buffered images there is nothing to keep, so this case also resets
                    // the dataset size below.
                    if (_bufferLocation.Count == 0)
                    {
                        mustDeleteExistingLocations = true;
                    }
                    else
                    {
                        var dp1 = _bufferLocation.First().Key;
                        mustDeleteExistingLocations = !metadata.IsMetadataForPosition(dp1);
                    }

                    if (!metadata.ImageSize.Equals(_metadata?.ImageSize))
                    {
                        mustDeleteExistingLocations = true;
                    }
                }

                if (!liveAndWasLive || mustDeleteExistingLocations)
                {
                    _bufferLocation.Clear();
                }

                _datasetPositionHistory.Clear();

                _acquiredImageCount = 0;
                _savedImageCount = 0;
                _acquiredImageCountPerChannelView.Clear();
                _savedImageCountPerChannelView.Clear();

                // Last-acquired positions are forgotten for new experiments and for every live
                // run.
                if (newExperiment || isLive)
                {
                    _lastAcquired.Clear();
                }

                // The dataset size is kept across a live-to-live restart that keeps its locations,
                // and across a continuation of the same experiment outside live.
                if ((newExperiment && !liveAndWasLive) || mustDeleteExistingLocations)
                {
                    _datasetSize.Clear();
                }

                // Saved positions are kept only when continuing an experiment outside live at the
                // same time point; when either flag is set, short-circuiting skips the metadata
                // comparison.
                if (newExperiment || isLive || _metadata.TimePoint != metadata.TimePoint)
                {
                    _savedDatasetPositions.Clear();
                }

                _metadata = metadata;
                _imageCount = imageCount;
                _isLive = isLive;
            }
        }

        /// <summary>
        /// Copies one image from unmanaged memory into the current slot and registers it.
        /// offsetLeft and offsetTop select, in pixels and rows, the part of the source that matches
        /// the metadata's image size. Throws when the slot still holds an unsaved image.
        /// </summary>
        public void WriteImage(int channelIndex, int viewIndex, IntPtr data, int stride, bool flipVertically = false,
            int offsetLeft = 0, int offsetTop = 0)
        {
            ImageSize imageSize;
            byte[] buffer;
            int start, step;
            lock (_objectLock)
            {
                // The check looks only at the head of the history, since slots are filled in the
                // same order entries are queued.
                var oldDatasetPosition = _datasetPositionHistory.FirstOrDefault();
                if (oldDatasetPosition != null && _bufferLocation[oldDatasetPosition] == _curIndex)
                {
                    if (!_savedDatasetPositions.Contains(oldDatasetPosition))
                    {
                        throw new Exception("Trying to write an image when buffer is full.");
                    }

                    // Evicting a saved image frees the slot; its position then reads as missing in
                    // HasChannel and GetChannelAt.
                    _bufferLocation.Remove(oldDatasetPosition);
                    _datasetPositionHistory.Dequeue();
                }

                // Size and slot are captured under the lock so the copy below can run unlocked.
                imageSize = _metadata.ImageSize;
                // ReSharper disable once UseIndexedProperty
                buffer = _bufferData[_curIndex];
            }

            // Source offsets are in bytes. With Height 4, offsetTop 2 and stride 100, a flipped
            // copy reads rows at 500, 400, 300, 200 and a normal copy at 200, 300, 400, 500, each
            // shifted right by offsetLeft * BytesPerPixel.
            start = flipVertically ? (imageSize.Height - 1 + offsetTop) * stride : offsetTop * stride;
            step = flipVertically ? -1 * stride : stride;

            for (int i = 0; i < imageSize.Height; i++)
            {
                // Destination rows are packed at Width * BytesPerPixel bytes each, so any padding
                // in the source stride is dropped.
                Marshal.Copy(data + start + offsetLeft * imageSize.BytesPerPixel, buffer, i * imageSize.Width * imageSize.BytesPerPixel, imageSize.Width * imageSize.BytesPerPixel);
                start += step;
            }

            lock (_objectLock)
            {
                var channelView = Tuple.Create(channelIndex, viewIndex);
                var previousImages = 0;
                if (_acquiredImageCountPerChannelView.TryGetValue(channelView, out var value))
                {
                    previousImages = value;
                }

                // The position takes time point, profile, position, tile and image type from the
                // current metadata, the count of images this channel/view pair already had plus
                // one, and a one-based view.
                var newImagePosition = new DatasetPosition(Metadata.TimePoint, Metadata.SettingsProfile,
                    Metadata.Position, Metadata.TileId, previousImages+1, viewIndex + 1,
                    channelIndex, Metadata.ImageType);

                // When enter lock add the new image to buffer.
                _bufferLocation[newImagePosition] = _curIndex;
                _datasetPositionHistory.Enqueue(newImagePosition);
                _datasetSize.AddDatasetPosition(newImagePosition);

                _acquiredImageCountPerChannelView[channelView] = previousImages + 1;

                _acquiredImageCount++;

                _lastAcquired[Tuple.Create(Metadata.ImageType, viewIndex)] = newImagePosition;

                _imageAcquisitionVersion++;


                _curIndex++;
                // Wrap around to reuse the first slot.
                if (_curIndex == _bufferData.Count)
                {
                    _curIndex = 0;
                }
            }

            // Signalled once the image is copied and registered, so a waiter can read it.
            ImageArrived.Set();
        }

        /// <summary>
        /// Returns the shared instance that WriteImage and SetSave keep updating, not a copy.
        /// </summary>
        public DatasetSize GetDatasetSize()
        {
            lock (_objectLock)
                return _datasetSize;
        }

        /// <summary>
        /// Returns metadata only for positions the current metadata describes, and null otherwise
        /// or before Initialize.
        /// </summary>
        public ImageMetadata GetImageMetadata(DatasetPosition datasetPosition)
        {
            lock (_objectLock)
                if (_metadata?.IsMetadataForPosition(datasetPosition) ?? false)
                    return _metadata;
                else
                    return null;
        }

        /// <summary>
        /// Copies Width * Height * BytesPerPixel bytes of the buffered image into the caller's
        /// array. Returns false when the position is not buffered, and throws ArgumentException
        /// when the array is too short.
        /// </summary>
        public bool GetChannelAt(DatasetPosition datasetPosition, byte[] channelData)
        {
            lock (_objectLock)
            {
                if (!_bufferLocation.TryGetValue(datasetPosition, out var dataIndex))
                    return false;

                var sizeInBytes = Metadata.ImageSize.Width * Metadata.ImageSize.Height * Metadata.ImageSize.BytesPerPixel;
                if (channelData.Length < sizeInBytes)
                {
                    throw new ArgumentException("Channel data array is not big enough.", "channelData");
                }

                Buffer.BlockCopy(_bufferData[dataIndex], 0, channelData, 0, sizeInBytes);

                return true;
            }
        }

        public bool HasChannel(DatasetPosition datasetPosition)
        {
            lock (_objectLock)
                return _bufferLocation.ContainsKey(datasetPosition);
        }

        /// <summary>
        /// Hands back the slot array itself rather than a copy, so a later WriteImage into that
        /// slot changes its contents; its length is the slot size, which can exceed the image.
        /// </summary>
        public bool GetChannelAt(DatasetPosition datasetPosition, out byte[] channelData)
        {
            lock (_objectLock)
            {
                channelData = null;
                if (!_bufferLocation.TryGetValue(datasetPosition, out var dataIndex))
                    return false;

                channelData = _bufferData[dataIndex];

                return true;
            }
        }

        /// <summary>
        /// Returns the slot index holding the position, or -1 when it is not buffered.
        /// </summary>
        public int GetImageVersion(DatasetPosition datasetPosition)
        {
            lock (_objectLock)
                return _bufferLocation.TryGetValue(datasetPosition, out var index) ? index : -1;
        }

        /// <summary>
        /// view is one-based here and is shifted to the zero-based key WriteImage stored; returns
        /// null when nothing of that type and view was written since the map was last cleared.
        /// </summary>
        public DatasetPosition GetLastAcquired(ImageType imageType, int view)
        {
            var index = Tuple.Create(imageType, view - 1);
            lock (_objectLock)
                return _lastAcquired.TryGetValue(index, out var datasetPosition) ? datasetPosition : null;
        }

        /// <summary>
        /// Sums the acquired counts for the channel over views 0 to Views - 1 of the current image
        /// size.
        /// </summary>
        public int GetAcquiredImageCount(int channel)
        {
            lock (_objectLock)
            {
                int count = 0;
                for (int v = 0; v < _metadata.ImageSize.Views; v++)
                {
                    var channelView = Tuple.Create(channel, v);
                    if (_acquiredImageCountPerChannelView.TryGetValue(channelView, out var value))
                    {
                        count += value;
                    }
                }

                return count;
            }
        }

        /// <summary>
        /// True once as many images have been written as Initialize announced; the count resets on
        /// each Initialize.
        /// </summary>
        public bool HasAcquiredAllImages()
        {
            lock (_objectLock)
                return _imageCount == _acquiredImageCount;
        }

        /// <summary>
        /// Oldest buffered position not yet saved, or null when all are saved or the history is
        /// empty.
        /// </summary>
        public DatasetPosition GetNextToSave()
        {
            lock (_objectLock)
                return _datasetPositionHistory.FirstOrDefault(dp => !_savedDatasetPositions.Contains(dp));
        }

        /// <summary>
        /// Any position from a time point earlier than the current metadata counts as saved without
        /// a lookup.
        /// </summary>
        public bool IsSaved(DatasetPosition datasetPosition)
        {
            lock (_objectLock)
            {
                if (datasetPosition.TimePoint < _metadata.TimePoint)
                {
                    return true;
                }

                return _savedDatasetPositions.Contains(datasetPosition);
            }
        }

        /// <summary>
        /// Marks a position saved, along with its channel-less form. Positions still buffered
        /// update the saved counters; positions not in the buffer are added to the dataset size
        /// instead.
        /// </summary>
        public void SetSave(DatasetPosition datasetPosition)
        {
            lock (_objectLock)
            {
                _savedDatasetPositions.Add(datasetPosition);
                _savedDatasetPositions.Add(datasetPosition.SetChannel(null));

                if (_bufferLocation.ContainsKey(datasetPosition))
                {
                    //When the image is saved it is removed from the buffer, to be able to reuse the capacity for saving another image
                    //It is removed in the WriteImage method

                    var channelView = Tuple.Create(datasetPosition.Channel.Value, datasetPosition.View - 1);
                    // The key uses the channel and zero-based view, matching WriteImage;
                    // Channel.Value requires the position to carry a channel.
                    if (!_savedImageCountPerChannelView.ContainsKey(channelView))
                    {
                        _savedImageCountPerChannelView[channelView] = 0;
                    }

                    _savedImageCountPerChannelView[channelView] += 1;

                    // Counted toward HasSavedAllImages, which compares against the image count
                    // from Initialize.
                    _savedImageCount++;
                }
                else
                {
                    _datasetSize.AddDatasetPosition(datasetPosition);
                }

                _imageSavedVersion++;
            }
        }

        public int GetSavedImageCount(int channel)
        {
            lock (_objectLock)
            {
                int count = 0;
                for (int v = 0; v < _metadata.ImageSize.Views; v++)
                {
                    var channelView = Tuple.Create(channel, v);
                    if (_savedImageCountPerChannelView.TryGetValue(channelView, out var value))
                    {
                        count += value;
                    }
                }

                return count;
            }
        }

        public bool HasSavedAllImages()
        {
            lock (_objectLock)
                return _imageCount == _savedImageCount;
        }

        #endregion
    }
}
