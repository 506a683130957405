using System;

namespace ImageViewer.Models
{
    /// <summary>
    /// Minimum and maximum pixel value of one channel's data, recomputed when the data changes.
    /// Version grows on every change.
    /// </summary>
    public class ChannelStats
    {
        private int _dataVersion = -1;

        public int Version { get; private set; }

        public bool IsDefined { get; private set; }

        public int MinPixelValue { get; private set; }

        public int MaxPixelValue { get; private set; }

        /// <summary>
        /// Recomputes the values from little-endian pixels of 1 or 2 bytes, unless the data has not
        /// changed since the last call.
        /// </summary>
        internal void Update(ChannelData channelData, int pixelCount, int bytesPerPixel)
        {
            if (channelData.Version == _dataVersion)
                return;
            _dataVersion = channelData.Version;

            IsDefined = channelData.IsDefined && pixelCount > 0;
            if (IsDefined)
            {
                var min = int.MaxValue;
                var max = int.MinValue;
                var data = channelData.Data;
                for (int i = 0; i < pixelCount; i++)
                {
                    int value = bytesPerPixel == 2 ? BitConverter.ToUInt16(data, 2 * i) : data[i];
                    if (value < min)
                        min = value;
                    if (value > max)
                        max = value;
                }

                MinPixelValue = min;
                MaxPixelValue = max;
            }

            Version++;
        }
    }
}
