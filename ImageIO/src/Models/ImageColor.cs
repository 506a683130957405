using System;
using System.Linq;

namespace ImageIO.Models
{
    /// <summary>
    /// Colour given to an acquisition channel; it is stored in the OME metadata and used by the
    /// viewer as the channel's display colour.
    /// </summary>
    public enum ImageColor
    {
        White,
        Red,
        Green,
        Blue,
        Cyan,
        Magenta,
        Yellow
    }

    /// <summary>
    /// Conversions of <see cref="ImageColor"/> to and from the OME channel colour, a signed 32-bit
    /// RGBA integer, and to a "#AARRGGBB" colour string.
    /// </summary>
    public static class ImageColorExtensions
    {
        /// <summary>
        /// The red, green and blue bytes of the colour.
        /// </summary>
        public static Tuple<byte, byte, byte> ColorToRgb(this ImageColor color)
        {
            switch (color)
            {
                case ImageColor.Red: return Tuple.Create((byte)255, (byte)0, (byte)0);
                case ImageColor.Green: return Tuple.Create((byte)0, (byte)255, (byte)0);
                case ImageColor.Blue: return Tuple.Create((byte)0, (byte)0, (byte)255);
                case ImageColor.Cyan: return Tuple.Create((byte)0, (byte)255, (byte)255);
                case ImageColor.Magenta: return Tuple.Create((byte)255, (byte)0, (byte)255);
                case ImageColor.Yellow: return Tuple.Create((byte)255, (byte)255, (byte)0);
                default: return Tuple.Create((byte)255, (byte)255, (byte)255);
            }
        }

        /// <summary>
        /// OME colour value: red in the highest byte, then green, blue and an opaque alpha, read as
        /// a signed integer (white is -1).
        /// </summary>
        public static int ColorToValue(this ImageColor color)
        {
            var rgb = color.ColorToRgb();
            return unchecked((int)((uint)rgb.Item1 << 24 | (uint)rgb.Item2 << 16 | (uint)rgb.Item3 << 8 | 0xFF));
        }

        /// <summary>
        /// The colour whose OME value this is; an unknown value gives White.
        /// </summary>
        public static ImageColor ColorFromValue(this int value)
        {
            return Enum.GetValues(typeof(ImageColor)).Cast<ImageColor>().FirstOrDefault(c => c.ColorToValue() == value);
        }

        /// <summary>
        /// Opaque colour string as WPF reads it, e.g. "#FFFF0000" for red.
        /// </summary>
        public static string ColorToHexValue(this ImageColor color)
        {
            var rgb = color.ColorToRgb();
            return $"#FF{rgb.Item1:X2}{rgb.Item2:X2}{rgb.Item3:X2}";
        }
    }
}
