namespace SoftwareCommon.UI
{
    /// <summary>
    /// The view state of a ViewportImageControl: its zoom factor and how far the image is moved, in
    /// device-independent units.
    /// </summary>
    public class ViewportImageControlSettings
    {
        public double Zoom { get; set; } = 1;

        public double OffsetX { get; set; }

        public double OffsetY { get; set; }
    }
}
