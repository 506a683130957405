namespace ImageIO.Models
{
    /// <summary>
    /// Kind of image stored at a dataset position. Raw is the default, so it has the value 0.
    /// </summary>
    public enum ImageType
    {
        Raw,
        Photomanipulation,
        MaximumProjectionZ
    }
}
