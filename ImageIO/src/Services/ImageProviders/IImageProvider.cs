using ImageIO.Models;

namespace ImageIO.Services.ImageProviders
{
    /// <summary>
    /// Source of images addressed by dataset position: the image buffer, a reader of saved data,
    /// or both.
    /// </summary>
    public interface IImageProvider
    {
        DatasetSize GetDatasetSize();

        /// <summary>
        /// The metadata of the stack holding the position, or null when there is none.
        /// </summary>
        ImageMetadata GetImageMetadata(DatasetPosition datasetPosition);

        /// <summary>
        /// Copies one image (Width * Height * BytesPerPixel bytes) into channelData; false when the
        /// position is not available.
        /// </summary>
        bool GetChannelAt(DatasetPosition datasetPosition, byte[] channelData);

        bool HasChannel(DatasetPosition datasetPosition);
    }
}
