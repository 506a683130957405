namespace ImageViewer.Models
{
    /// <summary>
    /// Colour look-up table of a displayed channel: intensities from the channel's minimum to its
    /// maximum are mapped from black to this colour.
    /// </summary>
    public enum ImageColorLUT
    {
        White,
        Red,
        Green,
        Blue,
        Cyan,
        Magenta,
        Yellow
    }
}
