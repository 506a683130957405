/*
 * Serves buffered images first and falls back to another provider only for positions the buffer
 * reports as saved, so reads never go to storage for an image still waiting to be written. The
 * dataset size always comes from the buffer. A null inner provider makes every fallback report no
 * data.
 */
using ImageIO.Models;

namespace ImageIO.Services.ImageProviders
{
    public class ImageBufferAwareProvider : IImageProvider
    {
        #region Fields

        private readonly IImageProvider _imageProvider;

        #endregion

        #region Constructors

        public ImageBufferAwareProvider(ImageBuffer imageBuffer, IImageProvider imageProvider)
        {
            ImageBuffer = imageBuffer;
            _imageProvider = imageProvider;
        }

        #endregion

        #region Properties

        public ImageBuffer ImageBuffer { get; }

        #endregion

        #region Methods

        public DatasetSize GetDatasetSize()
        {
            return ImageBuffer.GetDatasetSize();
        }

        public ImageMetadata GetImageMetadata(DatasetPosition datasetPosition)
        {
            var metadata = ImageBuffer.GetImageMetadata(datasetPosition);
            if (metadata != null) return metadata;
            return ImageBuffer.IsSaved(datasetPosition) ? _imageProvider?.GetImageMetadata(datasetPosition) : null;
        }

        public bool GetChannelAt(DatasetPosition datasetPosition, byte[] channelData)
        {
            if (ImageBuffer.GetChannelAt(datasetPosition, channelData)) return true;
            // A position that is neither buffered nor saved returns false without consulting the
            // inner provider.
            return ImageBuffer.IsSaved(datasetPosition) && (_imageProvider?.GetChannelAt(datasetPosition, channelData)??false);
        }

        public bool HasChannel(DatasetPosition datasetPosition)
        {
            if (ImageBuffer.HasChannel(datasetPosition)) return true;
            return ImageBuffer.IsSaved(datasetPosition) && (_imageProvider?.HasChannel(datasetPosition) ?? false);
        }

        #endregion
    }
}
