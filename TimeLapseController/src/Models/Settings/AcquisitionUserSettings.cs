/*
 * Holds the acquisition-level user settings: the time interval, repetitions, experiment name,
 * per-device settings, settings profiles, photomanipulation and channel presets. Child objects are
 * given this instance as their owner when they are attached, either in the constructor or when
 * channel presets are replaced, and replaced presets lose their owner. Clone builds a deep copy
 * through the JSON constructor, so the copied children are owned by the new instance. CopyFrom
 * instead writes values into the existing children, matching devices by name and profiles by
 * position. Mutating methods take ObjectLock, and the methods that read a second instance lock
 * this instance first and the source second.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json.Serialization;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Settings.UserSettings;

namespace TimeLapseController.Models.Settings;

public class AcquisitionUserSettings : BaseUserSettings
{
    private double _timeInterval;
    private int _repetitions;
    private string _experimentName;
    private IImmutableList<ChannelSettings> _channelPresets;

    /// <summary>
    /// The defaults here satisfy the required members, which is why SetsRequiredMembers is present.
    /// Object initializers, as used in Clone, overwrite those defaults after the constructor has
    /// run. A null device list becomes empty and a null photomanipulation becomes a new default
    /// object. Every supplied child is then claimed by this instance.
    /// </summary>
    [JsonConstructor]
    [SetsRequiredMembers]
    public AcquisitionUserSettings(
        IImmutableList<DeviceSettings>? deviceSettings,
        IImmutableList<SettingsProfile> settingsProfiles,        
        PhotomanipulationSettings? photomanipulation = null)
    {
        TimeInterval = 60;
        Repetitions = 1;
        ExperimentName = "Experiment";
        DeviceSettings = deviceSettings ?? ImmutableList<DeviceSettings>.Empty;
        SettingsProfiles = settingsProfiles;
        Photomanipulation = photomanipulation ?? new();
        // Assigned through the property so that the setter's ownership loop runs. Because
        // _channelPresets is still null at this point, the setter skips its release step.
        ChannelPresets = ImmutableList<ChannelSettings>.Empty;

        foreach (var deviceSetting in DeviceSettings)
        {
            deviceSetting.SetOwner(this);
        }

        foreach (var settingsProfile in SettingsProfiles)
        {
            settingsProfile.SetOwner(this); 
        }

        Photomanipulation.SetOwner(this);
    }

    /// <summary>
    /// Builds one fresh DeviceSettings per tuple, with Item1 as the device Name and Item2 as its
    /// Label. Photomanipulation falls back to a new default object.
    /// </summary>
    [SetsRequiredMembers]
    public AcquisitionUserSettings(
        IImmutableList<Tuple<string, string>> deviceSettingsInfo,
        IImmutableList<SettingsProfile> settings)
            : this(CreateDeviceSettings(deviceSettingsInfo), settings)
    {
    }

    public required double TimeInterval
    {
        get => GetProperty(ref _timeInterval);
        set => SetProperty(ref _timeInterval, value);
    }

    public required int Repetitions
    {
        get => GetProperty(ref _repetitions);
        set => SetProperty(ref _repetitions, value);
    }

    public required string ExperimentName
    {
        get => GetProperty(ref _experimentName);
        set => SetProperty(ref _experimentName, value);
    }

    /// <summary>
    /// There is no setter, so the list is fixed at construction. CopyFrom updates the devices
    /// inside it in place instead of replacing it.
    /// </summary>
    public IImmutableList<DeviceSettings> DeviceSettings { get; }

    public required IImmutableList<SettingsProfile> SettingsProfiles { get; init; }

    public PhotomanipulationSettings Photomanipulation { get; }

    /// <summary>
    /// The setter is private, and [JsonInclude] lets deserialization assign through it. Under
    /// ObjectLock, the old presets are detached from this owner before the new list is stored, and
    /// every new preset is then claimed. The value must be non-null because it is enumerated after
    /// it is stored.
    /// </summary>
    [JsonInclude]
    public IImmutableList<ChannelSettings> ChannelPresets
    {
        get => GetProperty(ref _channelPresets);
        private set
        {
            lock (ObjectLock)
            {
                if (_channelPresets != null)
                {
                    foreach (var channels in _channelPresets)
                    {
                        channels.SetOwner(null);
                    }
                }

                SetProperty(ref _channelPresets, value);

                foreach (var channels in _channelPresets)
                {
                    channels.SetOwner(this);
                }
            }
        }
    }

    /// <summary>
    /// The copy is deep for devices, profiles and photomanipulation, but channel presets are not
    /// carried over, so the clone starts with an empty preset list. ModifiedVersion is copied so
    /// the clone reports the same revision.
    /// </summary>
    public override object Clone()
    {
        lock (ObjectLock)
        {
            var deviceSettings = ImmutableArray.CreateBuilder<DeviceSettings>();
            foreach (var deviceSetting in DeviceSettings)
            {
                deviceSettings.Add((DeviceSettings)deviceSetting.Clone());
            }

            var settingsProfiles = ImmutableArray.CreateBuilder<SettingsProfile>();
            foreach (var settingsProfile in SettingsProfiles)
            {
                var clonedSettingsProfile = (SettingsProfile)settingsProfile.Clone();
                settingsProfiles.Add(clonedSettingsProfile);
            }

            var photomanipulation = (PhotomanipulationSettings)Photomanipulation.Clone();

            return new AcquisitionUserSettings(
                deviceSettings.ToImmutable(),
                settingsProfiles.ToImmutable(),                
                photomanipulation)
            {
                TimeInterval = TimeInterval,
                Repetitions = Repetitions,
                ExperimentName = ExperimentName,
                ModifiedVersion = ModifiedVersion
            };
        }
    }

    /// <summary>
    /// Devices are matched by Name, and a device with no counterpart in the source is reset.
    /// Profiles are matched by index. For example, if this instance has 3 profiles and the source
    /// has 2, the third profile gets Reset(3). Source profiles beyond this instance's count are
    /// ignored, and channel presets are left unchanged.
    /// </summary>
    public void CopyFrom(AcquisitionUserSettings acquisitionSettings)
    {
        lock (ObjectLock)
        lock (acquisitionSettings.ObjectLock)
        {
            TimeInterval = acquisitionSettings.TimeInterval;
            Repetitions = acquisitionSettings.Repetitions;
            ExperimentName = acquisitionSettings.ExperimentName;

            foreach (var settings in DeviceSettings)
            {
                var clonedSettings =
                    acquisitionSettings.DeviceSettings.FirstOrDefault(item => item.Name == settings.Name);
                if (clonedSettings != null)
                {
                    settings.CopyFrom(clonedSettings);
                }
                else
                {
                    settings.Reset();
                }
            }

            for (int i = 0; i < SettingsProfiles.Count; i++)
            {
                if (i < acquisitionSettings.SettingsProfiles.Count)
                {
                    SettingsProfiles[i].CopyFrom(acquisitionSettings.SettingsProfiles[i]);
                }
                else
                {
                    SettingsProfiles[i].Reset(i + 1);
                }
            }            

            Photomanipulation.CopyFrom(acquisitionSettings.Photomanipulation);
        }
    }

    /// <summary>
    /// Deep-clones the source presets and assigns them through the setter, so the current presets
    /// are released and the clones are owned by this instance.
    /// </summary>
    public void CopyChannelPresetsFrom(AcquisitionUserSettings acquisitionSettings)
    {
        lock (ObjectLock)
        lock (acquisitionSettings.ObjectLock)
        {
            var clonedChannels = ImmutableArray.CreateBuilder<ChannelSettings>();
            foreach (var channels in acquisitionSettings.ChannelPresets)
            {
                clonedChannels.Add((ChannelSettings)channels.Clone());
            }

            ChannelPresets = clonedChannels.ToImmutable();
        }
    }

    /// <summary>
    /// Maps each tuple to new DeviceSettings(label: Item2, name: Item1).
    /// </summary>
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
