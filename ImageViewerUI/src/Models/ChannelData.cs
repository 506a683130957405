using ImageIO.Models;
using ImageIO.Services.ImageProviders;

namespace ImageViewer.Models
{
    /// <summary>
    /// The pixels of one channel as shown by a display: Width * Height * BytesPerPixel bytes, row
    /// by row. Version grows on every change, so readers can tell when to reread.
    /// </summary>
    public class ChannelData
    {
        public ChannelData(int length)
        {
            Data = new byte[length];
        }

        public int Version { get; private set; }

        public bool IsDefined { get; private set; }

        public byte[] Data { get; }

        /// <summary>
        /// Copies the image at the position from the provider; when it is not there the data becomes
        /// undefined.
        /// </summary>
        internal void Load(IImageProvider imageProvider, DatasetPosition datasetPosition)
        {
            var isDefined = imageProvider.HasChannel(datasetPosition) && imageProvider.GetChannelAt(datasetPosition, Data);
            if (!isDefined && !IsDefined)
                return;

            IsDefined = isDefined;
            Version++;
        }
    }
}
