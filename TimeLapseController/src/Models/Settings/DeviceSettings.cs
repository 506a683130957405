/*
 * Holds an opaque settings string for one device, identified by Name and shown with a Label. Name
 * is the key that the owning settings use to match devices in CopyFrom. Label is excluded from
 * JSON, so a deserialized instance has an empty Label.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json.Serialization;
using SoftwareCommon.Models.Core;

namespace TimeLapseController.Models.Settings;

public class DeviceSettings : ModifiableObject, ICloneable
{
    private string? _settings;

    [SetsRequiredMembers]
    public DeviceSettings(string label, string name)
    {
        Label = label;
        Name = name;
    }

    /// <summary>
    /// Used by deserialization. Label has no setter and is JSON-ignored, so it stays empty here,
    /// while Name is filled through its init accessor.
    /// </summary>
    [JsonConstructor]
    private DeviceSettings()
    {
        Label = string.Empty;
    }
    
    [JsonIgnore]    
    public string Label { get; }

    public required string Name { get; init; }

    public string? Settings
    {
        get => GetProperty(ref _settings);
        set => SetProperty(ref _settings, value);
    }

    public object Clone()
    {
        lock (ObjectLock)
        {
            return new DeviceSettings(Label, Name)
            {
                Settings = Settings,
                ModifiedVersion = ModifiedVersion
            };
        }
    }

    public void Reset()
    {
        lock (ObjectLock)
        {
            Settings = null;
        }
    }

    /// <summary>
    /// Throws ArgumentException when the Names differ, which is why callers look up the matching
    /// device by Name before calling this.
    /// </summary>
    public void CopyFrom(DeviceSettings deviceSettings)
    {
        lock (ObjectLock)
        lock (deviceSettings.ObjectLock)
        {
            if (Name != deviceSettings.Name)
            {
                throw new ArgumentException("Can copy settings only from class with identical Name property", nameof(deviceSettings));
            }

            Settings = deviceSettings.Settings;
        }
    }
}
