/*
 * Holds the acquisition metadata for one image: spatial voxel sizes, stage coordinates, timing,
 * dimensions, channel names and colors, and the producing software. It can be matched against a
 * DatasetPosition to find the metadata that belongs to a given image. The copy methods replace one
 * field and always allocate a new instance, even when the value is the same. Equality and hashing
 * cover every field except the three software identifiers (company name, software name and
 * software version).
 */
namespace ImageIO.Models
{
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Linq;

  /// <summary>
  /// Immutable; the channel collections are read-only wrappers, and the ImageSize it holds is
  /// itself immutable.
  /// </summary>
  public class ImageMetadata : IEquatable<ImageMetadata>
  {
    /// <summary>
    /// Channel ID for Photomanipulation images.
    /// </summary>
    public const string PhotomanipulationChannel = "Photomanipulation";

    /// <summary>
    /// Stores every argument unchecked; nothing ties the length of channelNames or channelColors to
    /// ImageSize.Channels.
    /// </summary>
    public ImageMetadata(
      int timePoint,
      string settingsProfile,
      string position,
      Tuple<int, int> tileId,
      double timeDelta,
      double? timeInterval,
      double voxelXSize,
      double voxelYSize,
      double? voxelZSize,
      Tuple<double, double, double> coordinates,
      int zStackDirection,
      ImageSize imageSize,
      ReadOnlyCollection<string> channelNames,
      ReadOnlyCollection<ImageColor> channelColors,
      ImageType imageType,
      string companyName,
      string softwareName,
      Version softwareVersion)
    {
      this.TimePoint = timePoint;
      this.SettingsProfile = settingsProfile;
      this.Position = position;
      this.TileId = tileId;
      this.TimeDelta = timeDelta;
      this.TimeInterval = timeInterval;
      this.VoxelXSize = voxelXSize;
      this.VoxelYSize = voxelYSize;
      this.VoxelZSize = voxelZSize;
      this.Coordinates = coordinates;
      this.ZStackDirection = zStackDirection;
      this.ImageSize = imageSize;
      this.ChannelNames = channelNames;
      this.ChannelColors = channelColors;
      this.ImageType = imageType;
      this.CompanyName = companyName;
      this.SoftwareName = softwareName;
      this.SoftwareVersion = softwareVersion;
    }

    public int TimePoint { get; }

    public string SettingsProfile { get; }

    public string Position { get; }

    public Tuple<int, int> TileId { get; }

    public double TimeDelta { get; }

    public double? TimeInterval { get; }

    public double VoxelXSize { get; }

    public double VoxelYSize { get; }

    public double? VoxelZSize { get; }

    public Tuple<double, double, double> Coordinates { get; }

    public int ZStackDirection { get; }

    public ImageSize ImageSize { get; }

    public ReadOnlyCollection<string> ChannelNames { get; }

    public ReadOnlyCollection<ImageColor> ChannelColors { get; }

    public ImageType ImageType { get; }

    public string CompanyName { get; }

    public string SoftwareName { get; }

    public Version SoftwareVersion { get; }

    /// <summary>
    /// Delegates to ImageSize.SetPlanes so only the plane count changes. Width, height, tiles and
    /// the other dimensions are carried over unchanged.
    /// </summary>
    public ImageMetadata SetPlanes(int planes)
    {
      return new ImageMetadata(
        this.TimePoint,
        this.SettingsProfile,
        this.Position,
        this.TileId,
        this.TimeDelta,
        this.TimeInterval,
        this.VoxelXSize,
        this.VoxelYSize,
        this.VoxelZSize,
        this.Coordinates,
        this.ZStackDirection,
        this.ImageSize.SetPlanes(planes),
        this.ChannelNames,
        this.ChannelColors,
        this.ImageType,
        this.CompanyName,
        this.SoftwareName,
        this.SoftwareVersion);
    }

    /// <summary>
    /// Passing null clears the Z voxel size; unlike DatasetPosition, no equality check
    /// short-circuits the copy.
    /// </summary>
    public ImageMetadata SetVoxelZSize(double? voxelZSize)
    {
      return new ImageMetadata(
        this.TimePoint,
        this.SettingsProfile,
        this.Position,
        this.TileId,
        this.TimeDelta,
        this.TimeInterval,
        this.VoxelXSize,
        this.VoxelYSize,
        voxelZSize,
        this.Coordinates,
        this.ZStackDirection,
        this.ImageSize,
        this.ChannelNames,
        this.ChannelColors,
        this.ImageType,
        this.CompanyName,
        this.SoftwareName,
        this.SoftwareVersion);
    }

    public ImageMetadata SetImageType(ImageType imageType)
    {
      return new ImageMetadata(
        this.TimePoint,
        this.SettingsProfile,
        this.Position,
        this.TileId,
        this.TimeDelta,
        this.TimeInterval,
        this.VoxelXSize,
        this.VoxelYSize,
        this.VoxelZSize,
        this.Coordinates,
        this.ZStackDirection,
        this.ImageSize,
        this.ChannelNames,
        this.ChannelColors,
        imageType,
        this.CompanyName,
        this.SoftwareName,
        this.SoftwareVersion);
    }

    /// <summary>
    /// Ignores plane, view and channel, so one metadata record matches every image of its time
    /// point, profile, position, tile and type. For example, positions differing only in plane 0
    /// versus plane 5 both match.
    /// </summary>
    public bool IsMetadataForPosition(DatasetPosition datasetPosition)
    {
      return
        datasetPosition.TimePoint == this.TimePoint &&
        datasetPosition.SettingsProfile == this.SettingsProfile &&
        datasetPosition.Position == this.Position &&
        object.Equals(datasetPosition.TileId, this.TileId) &&
        datasetPosition.ImageType == this.ImageType;
    }

    /// <summary>
    /// Any non-ImageMetadata argument becomes null through the as cast and compares unequal.
    /// </summary>
    public override bool Equals(object obj)
    {
      return this.Equals(obj as ImageMetadata);
    }

    public bool Equals(ImageMetadata other)
    {
      if (other == null)
        return false;

      if (ReferenceEquals(this, other))
        return true;

      // Doubles compare with ==, so a NaN value in any double field makes otherwise identical
      // instances unequal. The channel lists compare element by element in order, and CompanyName,
      // SoftwareName and SoftwareVersion do not take part.
      if (this.TimePoint == other.TimePoint &&
        this.SettingsProfile == other.SettingsProfile &&
        this.Position == other.Position &&
        object.Equals(this.TileId, other.TileId) &&
        this.TimeDelta == other.TimeDelta &&
        this.TimeInterval == other.TimeInterval &&
        this.VoxelXSize == other.VoxelXSize &&
        this.VoxelYSize == other.VoxelYSize &&
        this.VoxelZSize == other.VoxelZSize &&
        object.Equals(this.Coordinates, other.Coordinates) &&
        this.ZStackDirection == other.ZStackDirection &&
        this.ImageSize.Equals(other.ImageSize) &&
        this.ChannelNames.SequenceEqual(other.ChannelNames) &&
        this.ChannelColors.SequenceEqual(other.ChannelColors) &&
        this.ImageType == other.ImageType)
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Hashes the same fields Equals compares and leaves out the software identifiers, so instances
    /// that differ only there still hash alike, as equality requires.
    /// </summary>
    public override int GetHashCode()
    {
      int hashCode = -1353713187;
      hashCode = hashCode * -1521134295 + this.TimePoint.GetHashCode();
      hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.SettingsProfile);
      hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.Position);
      hashCode = hashCode * -1521134295 + EqualityComparer<Tuple<int, int>>.Default.GetHashCode(this.TileId);
      hashCode = hashCode * -1521134295 + this.TimeDelta.GetHashCode();
      hashCode = hashCode * -1521134295 + this.TimeInterval.GetHashCode();
      hashCode = hashCode * -1521134295 + this.VoxelXSize.GetHashCode();
      hashCode = hashCode * -1521134295 + this.VoxelYSize.GetHashCode();
      hashCode = hashCode * -1521134295 + this.VoxelZSize.GetHashCode();
      hashCode = hashCode * -1521134295 + EqualityComparer<Tuple<double, double, double>>.Default.GetHashCode(this.Coordinates);
      hashCode = hashCode * -1521134295 + this.ZStackDirection.GetHashCode();
      hashCode = hashCode * -1521134295 + EqualityComparer<ImageSize>.Default.GetHashCode(this.ImageSize);
      // The collections are hashed by content rather than by reference, matching the SequenceEqual
      // comparison in Equals.
      hashCode = hashCode * -1521134295 + SequenceHashCode(this.ChannelNames);
      hashCode = hashCode * -1521134295 + SequenceHashCode(this.ChannelColors);
      hashCode = hashCode * -1521134295 + this.ImageType.GetHashCode();
      return hashCode;
    }

    /// <summary>
    /// Order-sensitive content hash: items with hashes 1 then 2 give (17*31+1)*31+2 = 16370, while
    /// the reverse order gives a different value.
    /// </summary>
    private static int SequenceHashCode<T>(IEnumerable<T> items)
    {
      // A null sequence hashes to 0, which differs from an empty one.
      if (items == null)
        return 0;

      // An empty sequence leaves the starting value, so it hashes to 17.
      int hash = 17;
      foreach (T item in items)
        hash = hash * 31 + EqualityComparer<T>.Default.GetHashCode(item);

      return hash;
    }
  }
}
