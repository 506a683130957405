using System;

namespace ImageViewer.Models
{
    /// <summary>
    /// How one channel is displayed: colour, visibility and the intensity range, either fixed or
    /// taken from the channel statistics (autoscale). Instances never change; the Set methods
    /// return changed copies, and equal values compare equal.
    /// </summary>
    public class ChannelDisplaySettings : IEquatable<ChannelDisplaySettings>
    {
        /// <summary>
        /// Shown, autoscaled, over the full range of the pixel depth (0 to 65535 for 2 bytes).
        /// </summary>
        public ChannelDisplaySettings(string name, ImageColorLUT? colorLUT, int bytesPerPixel)
            : this(name, colorLUT, true, true, 0, (int)Math.Pow(2, 8 * bytesPerPixel) - 1)
        {
        }

        private ChannelDisplaySettings(string name, ImageColorLUT? colorLUT, bool show, bool autoscale, int min, int max)
        {
            Name = name;
            ColorLUT = colorLUT;
            Show = show;
            Autoscale = autoscale;
            Min = min;
            Max = max;
        }

        public string Name { get; }

        /// <summary>
        /// Null once the colour was reset; the channel's acquisition colour is then used again.
        /// </summary>
        public ImageColorLUT? ColorLUT { get; }

        public bool Show { get; }

        public bool Autoscale { get; }

        public int Min { get; }

        public int Max { get; }

        public ChannelDisplaySettings SetColorLUT(ImageColorLUT? colorLUT)
        {
            return new ChannelDisplaySettings(Name, colorLUT, Show, Autoscale, Min, Max);
        }

        public ChannelDisplaySettings SetShow(bool show)
        {
            return new ChannelDisplaySettings(Name, ColorLUT, show, Autoscale, Min, Max);
        }

        public ChannelDisplaySettings SetAutoscale(bool autoscale)
        {
            return new ChannelDisplaySettings(Name, ColorLUT, Show, autoscale, Min, Max);
        }

        public ChannelDisplaySettings SetMin(int min)
        {
            return new ChannelDisplaySettings(Name, ColorLUT, Show, Autoscale, min, Max);
        }

        public ChannelDisplaySettings SetMax(int max)
        {
            return new ChannelDisplaySettings(Name, ColorLUT, Show, Autoscale, Min, max);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ChannelDisplaySettings);
        }

        public bool Equals(ChannelDisplaySettings other)
        {
            return other != null &&
                   Name == other.Name &&
                   ColorLUT == other.ColorLUT &&
                   Show == other.Show &&
                   Autoscale == other.Autoscale &&
                   Min == other.Min &&
                   Max == other.Max;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Name, ColorLUT, Show, Autoscale, Min, Max);
        }
    }
}
