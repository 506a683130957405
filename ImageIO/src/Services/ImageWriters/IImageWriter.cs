using ImageIO.Models;

namespace ImageIO.Services.ImageWriters
{
    /// <summary>
    /// Writes the images of one stack in one file format. Every string-returning member returns
    /// null on success, else an error message.
    /// </summary>
    public interface IImageWriter
    {
        string InitializeWriting(string path, string directory, string file, string compression, ImageMetadata metadata);

        string WriteImage(byte[] image, DatasetPosition datasetPosition, int length);

        string FinalizeWriting();

        string ValidateDirectory(string directory, string file);

        string ValidateFile(string file, string directory);

        string ValidateCompression(string compression);

        string ValidateProject(bool project);
    }
}
