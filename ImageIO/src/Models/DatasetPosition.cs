/*
 * Immutable value types describe where an image sits in a multi-dimensional dataset and what its
 * metadata says. Every property is fixed at construction. Each Set method returns the same
 * instance when the value is unchanged, and otherwise returns a copy with that one field replaced.
 * Equals, GetHashCode and ToString all read the same eight fields. That lets instances work as
 * dictionary or set keys, where two separately built positions with equal fields find the same
 * entry.
 */
namespace ImageIO.Models
{
  using System;
  using System.Collections.Generic;

  /// <summary>
  /// Identifies a single image by time point, settings profile, position, tile, plane, view,
  /// optional channel and image type.
  /// </summary>
  public class DatasetPosition : IEquatable<DatasetPosition>
  {
    /// <summary>
    /// Stores the arguments as given with no validation, so null strings, a null tile or a null
    /// channel are all accepted and later shown as "undefined" by ToString.
    /// </summary>
    public DatasetPosition(
      int timePoint,
      string settingsProfile,
      string position,
      Tuple<int, int> tileId,
      int plane,
      int view,
      int? channel,
      ImageType imageType)
    {
      this.TimePoint = timePoint;
      this.SettingsProfile = settingsProfile;
      this.Position = position;
      this.TileId = tileId;
      this.Plane = plane;
      this.View = view;
      this.Channel = channel;
      this.ImageType = imageType;
    }

    public int TimePoint { get; }

    public string SettingsProfile { get; }

    public string Position { get; }

    public Tuple<int, int> TileId { get; }

    public int Plane { get; }

    public int View { get; }

    public int? Channel { get; }

    public ImageType ImageType { get; }

    /// <summary>
    /// Returning this when nothing changes saves an allocation, and callers can check whether
    /// anything changed with a reference comparison.
    /// </summary>
    public DatasetPosition SetTimePoint(int timePoint)
    {
      if (this.TimePoint == timePoint)
      {
        return this;
      }

      return new DatasetPosition(
        timePoint,
        this.SettingsProfile,
        this.Position,
        this.TileId,
        this.Plane,
        this.View,
        this.Channel,
        this.ImageType);
    }

    public DatasetPosition SetSettingsProfile(string settingsProfile)
    {
      if (this.SettingsProfile == settingsProfile)
      {
        return this;
      }

      return new DatasetPosition(
        this.TimePoint,
        settingsProfile,
        this.Position,
        this.TileId,
        this.Plane,
        this.View,
        this.Channel,
        this.ImageType);
    }

    public DatasetPosition SetPosition(string position)
    {
      if (this.Position == position)
      {
        return this;
      }

      return new DatasetPosition(
        this.TimePoint,
        this.SettingsProfile,
        position,
        this.TileId,
        this.Plane,
        this.View,
        this.Channel,
        this.ImageType);
    }

    /// <summary>
    /// Tuple equality is by value, so a different Tuple instance holding (1,2) still counts as
    /// unchanged and returns this; object.Equals also treats two nulls as equal.
    /// </summary>
    public DatasetPosition SetTileId(Tuple<int, int> tileId)
    {
      if (object.Equals(this.TileId, tileId))
      {
        return this;
      }

      return new DatasetPosition(
        this.TimePoint,
        this.SettingsProfile,
        this.Position,
        tileId,
        this.Plane,
        this.View,
        this.Channel,
        this.ImageType);
    }

    public DatasetPosition SetPlane(int plane)
    {
      if (this.Plane == plane)
      {
        return this;
      }

      return new DatasetPosition(
        this.TimePoint,
        this.SettingsProfile,
        this.Position,
        this.TileId,
        plane,
        this.View,
        this.Channel,
        this.ImageType);
    }

    public DatasetPosition SetView(int view)
    {
      if (this.View == view)
      {
        return this;
      }

      return new DatasetPosition(
        this.TimePoint,
        this.SettingsProfile,
        this.Position,
        this.TileId,
        this.Plane,
        view,
        this.Channel,
        this.ImageType);
    }

    /// <summary>
    /// Lifted nullable comparison: null equals null, but null does not equal 0, so switching
    /// between "no channel" and channel 0 produces a new instance.
    /// </summary>
    public DatasetPosition SetChannel(int? channel)
    {
      if (this.Channel == channel)
      {
        return this;
      }

      return new DatasetPosition(
        this.TimePoint,
        this.SettingsProfile,
        this.Position,
        this.TileId,
        this.Plane,
        this.View,
        channel,
        this.ImageType);
    }

    public DatasetPosition SetImageType(ImageType imageType)
    {
      if (this.ImageType == imageType)
      {
        return this;
      }

      return new DatasetPosition(
        this.TimePoint,
        this.SettingsProfile,
        this.Position,
        this.TileId,
        this.Plane,
        this.View,
        this.Channel,
        imageType);
    }

    /// <summary>
    /// For example, time point 3, profile "A", null position, tile (1,2), plane 0, view 1 and no
    /// channel format as "3, A, undefined (1,2), 0, 1, undefined, " followed by the image type.
    /// </summary>
    public override string ToString()
    {
      return string.Format("{0}, {1}, {2} ({3},{4}), {5}, {6}, {7}, {8}",
        this.TimePoint,
        this.SettingsProfile ?? "undefined",
        this.Position ?? "undefined",
        this.TileId?.Item1.ToString() ?? "undefined",
        this.TileId?.Item2.ToString() ?? "undefined",
        this.Plane,
        this.View,
        this.Channel?.ToString() ?? "undefined",
        this.ImageType);
    }

    /// <summary>
    /// The as cast gives null for any other type, and the typed overload then returns false.
    /// </summary>
    public override bool Equals(object obj)
    {
      return this.Equals(obj as DatasetPosition);
    }

    public bool Equals(DatasetPosition other)
    {
      if (other == null)
        return false;

      // Shortcut for the common case where a Set method returned this.
      if (ReferenceEquals(this, other))
        return true;

      // The fields compared here must match those hashed in GetHashCode so that equal positions
      // always hash alike.
      if (this.TimePoint == other.TimePoint &&
        this.SettingsProfile == other.SettingsProfile &&
        this.Position == other.Position &&
        object.Equals(this.TileId, other.TileId) &&
        this.Plane == other.Plane &&
        this.View == other.View &&
        this.Channel == other.Channel &&
        this.ImageType == other.ImageType)
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Folds each field into a running value with a fixed seed and multiplier. It relies on int
    /// overflow wrapping, which is the default in an unchecked context. A null string or tile adds
    /// 0 through EqualityComparer.Default.
    /// </summary>
    public override int GetHashCode()
    {
      int hashCode = -1814705683;
      hashCode = hashCode * -1521134295 + this.TimePoint.GetHashCode();
      hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.SettingsProfile);
      hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.Position);
      hashCode = hashCode * -1521134295 + EqualityComparer<Tuple<int, int>>.Default.GetHashCode(this.TileId);
      hashCode = hashCode * -1521134295 + this.Plane.GetHashCode();
      hashCode = hashCode * -1521134295 + this.View.GetHashCode();
      hashCode = hashCode * -1521134295 + this.Channel.GetHashCode();
      hashCode = hashCode * -1521134295 + this.ImageType.GetHashCode();
      return hashCode;
    }
  }
}
