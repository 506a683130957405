/*
 * Represents one acquisition channel: an enable flag, a time-point rate, a display color,
 * illumination and exposure strings, a camera index, and the per-device settings it owns. The
 * constructor validates the name, applies defaults through Reset(0), and only then installs the
 * real name and devices. Clone produces a deep copy, and CopyFrom overwrites values in place,
 * matching devices by Name. Reset restores the defaults and derives the name from an index, and
 * all three methods run under ObjectLock.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json.Serialization;
using ImageIO.Models;
using SoftwareCommon.Models.Core;

namespace TimeLapseController.Models.Settings;

public class ChannelSettings : ModifiableObject, ICloneable
{
    private string _name;
    private bool _enabled;
    private int _acquireNthTimePoint;
    private ImageColor _color;
    private string? _illumination;
    private string? _exposure;
    private int _camera;

    /// <summary>
    /// Throws on a null or empty name. DeviceSettings is set to empty before Reset(0) so that
    /// Reset's device loop has a list to enumerate, and Reset also fills the required Enabled and
    /// Color members. The supplied devices are assigned after Reset, so their existing Settings
    /// survive; Clone relies on this.
    /// </summary>
    [JsonConstructor]
    [SetsRequiredMembers]
    public ChannelSettings(string name, IImmutableList<DeviceSettings>? deviceSettings = null)
    {
        if (string.IsNullOrEmpty(name))
        {
            throw new ArgumentException("Name cannot be null or empty.", nameof(name));
        }

        DeviceSettings = ImmutableList<DeviceSettings>.Empty;
        Reset(0);

        if (deviceSettings != null)
        {
            DeviceSettings = deviceSettings;
        }

        Name = name;

        foreach (var v in DeviceSettings)
        {
            v.SetOwner(this);
        }
    }

    /// <summary>
    /// The name comes from the index, so an index of 2 gives "Channel 2". Each tuple becomes a
    /// device with Item1 as Name and Item2 as Label.
    /// </summary>
    [SetsRequiredMembers]
    public ChannelSettings(int index, IImmutableList<Tuple<string, string>> deviceSettingsInfo)
        : this(GetDefaultName(index), CreateDeviceSettings(deviceSettingsInfo))
    {
    }

    public required string Name
    {
        get => GetProperty(ref _name);
        set => SetProperty(ref _name, value);
    }

    public required bool Enabled
    {
        get => GetProperty(ref _enabled);
        set => SetProperty(ref _enabled, value);
    }

    /// <summary>
    /// Reset sets this to 1.
    /// </summary>
    public int AcquireNthTimePoint
    {
        get => GetProperty(ref _acquireNthTimePoint);
        set => SetProperty(ref _acquireNthTimePoint, value);
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public required ImageColor Color
    {
        get => GetProperty(ref _color);
        set => SetProperty(ref _color, value);
    }

    public string? Illumination
    {
        get => GetProperty(ref _illumination);
        set => SetProperty(ref _illumination, value);
    }

    public string? Exposure
    {
        get => GetProperty(ref _exposure);
        set => SetProperty(ref _exposure, value);
    }

    public int Camera
    {
        get => GetProperty(ref _camera);
        set => SetProperty(ref _camera, value);
    }

    /// <summary>
    /// Init-only, so the list is replaced only at construction; CopyFrom and Reset change the
    /// devices inside it.
    /// </summary>
    public required IImmutableList<DeviceSettings> DeviceSettings { get; init; }

    /// <summary>
    /// Deep-copies the devices and all channel values. The constructor's Reset(0) runs before the
    /// cloned devices are attached, so their settings are kept. ModifiedVersion is copied along
    /// with the values.
    /// </summary>
    public object Clone()
    {
        lock (ObjectLock)
        {
            var settings = ImmutableArray.CreateBuilder<DeviceSettings>();
            foreach (var setting in DeviceSettings)
            {
                settings.Add((DeviceSettings)setting.Clone());
            }

            return new ChannelSettings(Name, settings.ToImmutable())
            {
                Enabled = Enabled,
                AcquireNthTimePoint = AcquireNthTimePoint,
                Color = Color,
                Illumination = Illumination,
                Exposure = Exposure,
                Camera = Camera,
                ModifiedVersion = ModifiedVersion
            };
        }
    }

    /// <summary>
    /// Keeps the device list but clears each device's Settings. For example, Reset(3) names the
    /// channel "Channel 3", disables it and sets the color to White.
    /// </summary>
    public void Reset(int index)
    {
        lock (ObjectLock)
        {
            Name = GetDefaultName(index);

            Enabled = false;
            AcquireNthTimePoint = 1;
            Color = ImageColor.White;
            Illumination = null;
            Exposure = null;
            Camera = 0;

            foreach (var v in DeviceSettings)
            {
                v.Reset();
            }
        }
    }

    /// <summary>
    /// Devices are matched by Name, and devices with no counterpart in the source are reset.
    /// Devices that exist only in the source are ignored.
    /// </summary>
    public void CopyFrom(ChannelSettings channelSettings)
    {
        lock (ObjectLock)
        lock (channelSettings.ObjectLock)
        {
            Name = channelSettings.Name;
            Enabled = channelSettings.Enabled;
            AcquireNthTimePoint = channelSettings.AcquireNthTimePoint;
            Color = channelSettings.Color;
            Illumination = channelSettings.Illumination;
            Exposure = channelSettings.Exposure;
            Camera = channelSettings.Camera;

            foreach (var v in DeviceSettings)
            {
                var other = channelSettings.DeviceSettings.FirstOrDefault(item => item.Name == v.Name);
                if (other != null)
                {
                    v.CopyFrom(other);
                }
                else
                {
                    v.Reset();
                }
            }
        }
    }

    private static string GetDefaultName(int index)
    {
        return "Channel " + index.ToString();
    }

    private static IImmutableList<DeviceSettings> CreateDeviceSettings(IImmutableList<Tuple<string, string>> deviceSettingsInfo)
    {
        var deviceSettings = ImmutableArray.CreateBuilder<DeviceSettings>();
        foreach (var deviceSettingInfo in deviceSettingsInfo)
        {
            deviceSettings.Add(new DeviceSettings(deviceSettingInfo.Item2, deviceSettingInfo.Item1));
        }

        return deviceSettings.ToImmutable();
    }
}
