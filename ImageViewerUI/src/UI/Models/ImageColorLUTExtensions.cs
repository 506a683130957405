using System;
using ImageIO.Models;
using ImageViewer.Models;

namespace ImageViewer.UI.Models
{
    /// <summary>
    /// Maps acquisition colours to display look-up tables and look-up tables to their full colour.
    /// </summary>
    public static class ImageColorLUTExtensions
    {
        public static ImageColorLUT FromColor(ImageColor color)
        {
            return Enum.TryParse(color.ToString(), out ImageColorLUT colorLUT) ? colorLUT : ImageColorLUT.White;
        }

        /// <summary>
        /// The red, green and blue bytes that the channel maximum is shown in.
        /// </summary>
        public static Tuple<byte, byte, byte> ToRgb(this ImageColorLUT colorLUT)
        {
            return Enum.TryParse(colorLUT.ToString(), out ImageColor color) ? color.ColorToRgb() : ImageColor.White.ColorToRgb();
        }
    }
}
