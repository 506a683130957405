namespace ImageIO.Services.ImageProviders.ImageReaders
{
    /// <summary>
    /// Image provider over the saved files of an experiment directory.
    /// </summary>
    public interface IImageReader : IImageProvider
    {
        string Name { get; }

        /// <summary>
        /// Null when the reader can read the directory, else the reason it cannot.
        /// </summary>
        string CheckCompatibility(string experimentDirectory);

        /// <summary>
        /// Points the reader at the directory; with discoverSize the saved metadata is loaded at
        /// once, else on first use.
        /// </summary>
        void InitializeReading(string experimentDirectory, bool discoverSize = false);
    }
}
