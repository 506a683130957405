/*
 * Immutable description of an image's dimensions: pixel width and height, counts of time points,
 * planes, channels and views, the tile grid and bytes per pixel. SetPlanes returns a copy with
 * only the plane count changed. Equality and hashing cover every dimension except TimePoints.
 */
namespace ImageIO.Models
{
  using System;
  using System.Collections.Generic;

  public class ImageSize : IEquatable<ImageSize>
  {
    /// <summary>
    /// Values are stored as given; zero, negative counts or a null tile grid are not rejected here.
    /// </summary>
    public ImageSize(int width, int height, int timePoints, int planes, int channels, int views, Tuple<int, int> tiles, int bytesPerPixels)
    {
      this.Width = width;
      this.Height = height;
      this.TimePoints = timePoints;
      this.Planes = planes;
      this.Channels = channels;
      this.Views = views;
      this.Tiles = tiles;
      this.BytesPerPixel = bytesPerPixels;
    }

    public int Width { get; }

    public int Height { get; }

    public int TimePoints { get; }

    public int Planes { get; }

    public int Channels { get; }

    public int Views { get; }

    public Tuple<int, int> Tiles { get; }

    public int BytesPerPixel { get; }

    /// <summary>
    /// Always allocates a new instance, even when planes equals the current value.
    /// </summary>
    public ImageSize SetPlanes(int planes)
    {
      return new ImageSize(
        this.Width,
        this.Height,
        this.TimePoints,
        planes,
        this.Channels,
        this.Views,
        this.Tiles,
        this.BytesPerPixel);
    }

    public override bool Equals(object obj)
    {
      return this.Equals(obj as ImageSize);
    }

    public bool Equals(ImageSize other)
    {
      if (other == null)
        return false;

      if (ReferenceEquals(this, other))
        return true;

      // TimePoints is not compared, so sizes that differ only in time point count are equal; Tiles
      // compares by tuple value, with two nulls equal.
      return
        this.Width == other.Width &&
        this.Height == other.Height &&
        this.Planes == other.Planes &&
        this.Channels == other.Channels &&
        this.Views == other.Views &&
        object.Equals(this.Tiles, other.Tiles) &&
        this.BytesPerPixel == other.BytesPerPixel;
    }

    /// <summary>
    /// Uses the same fields as Equals and also leaves out TimePoints, so equal sizes always hash
    /// alike; a null Tiles adds 0.
    /// </summary>
    public override int GetHashCode()
    {
      int hashCode = 294416834;
      hashCode = hashCode * -1521134295 + this.Width.GetHashCode();
      hashCode = hashCode * -1521134295 + this.Height.GetHashCode();
      hashCode = hashCode * -1521134295 + this.Planes.GetHashCode();
      hashCode = hashCode * -1521134295 + this.Channels.GetHashCode();
      hashCode = hashCode * -1521134295 + this.Views.GetHashCode();
      hashCode = hashCode * -1521134295 + EqualityComparer<Tuple<int, int>>.Default.GetHashCode(this.Tiles);
      hashCode = hashCode * -1521134295 + this.BytesPerPixel.GetHashCode();
      return hashCode;
    }
  }
}
