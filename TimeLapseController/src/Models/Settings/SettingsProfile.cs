/*
 * Holds a named profile of device and channel settings, plus z-stack, positions and view choices.
 * The device and channel lists are fixed once constructed, and each item in them gets this profile
 * as its owner through SetOwner. Reset restores defaults and numbers the channels from 1, and
 * Clone deep-copies the devices and channels. CopyFrom matches devices by Name and channels by
 * index, and resets any item that has no counterpart.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

using MicroscopeCommon.Models;

using SoftwareCommon.Models.Core;

namespace TimeLapseController.Models.Settings;

public class SettingsProfile : ModifiableObject, ICloneable
{
	/// <summary>
	/// SetsRequiredMembers lets callers skip the required initialisers; Name, Channels and, through
	/// Reset, Enabled are all assigned here.
	/// </summary>
	[JsonConstructor]
	[SetsRequiredMembers]
	public SettingsProfile(string name, IImmutableList<DeviceSettings> deviceSettings, IImmutableList<ChannelSettings> channels)
	{
		if (string.IsNullOrEmpty(name))
		{
			throw new ArgumentException("Name cannot be null or empty.", nameof(name));
		}

		// Empty lists are assigned first because Reset iterates both lists, so here Reset only
		// sets Name, Enabled, ZStack, Positions and Views.
		DeviceSettings = [];
		Channels = [];

		Reset(0);

		// Replaces the "Settings 0" name that Reset just set.
		Name = name;
		// A null device list becomes an empty one.
		DeviceSettings = deviceSettings ?? [];

		Channels = channels;

		// Each supplied device and channel is bound to this profile as its owner.
		foreach (var deviceSetting in DeviceSettings)
		{
			deviceSetting.SetOwner(this);
		}

		foreach (var channel in Channels)
		{
			channel.SetOwner(this);
		}
	}
	
	/// <summary>
	/// Names the profile from the index, so index 3 gives "Settings 3", and builds the devices from
	/// the tuples.
	/// </summary>
	[SetsRequiredMembers]
	public SettingsProfile(int index, IImmutableList<Tuple<string, string>> deviceSettingsInfo, IImmutableList<ChannelSettings> channels) : 
		this(GetDefaultName(index), CreateDeviceSettings(deviceSettingsInfo), channels)
	{ }
	
	public required string Name
	{
		get => GetProperty(ref _name);
		set => SetProperty(ref _name, value);
	}
	private string _name;

	public required bool Enabled
	{
		get => GetProperty(ref _enabled);
		set => SetProperty(ref _enabled, value);
	}
	private bool _enabled;

	[DefaultValue(null)]
	public string? ZStack
	{
		get => GetProperty(ref _zStack);
		set => SetProperty(ref _zStack, value);
	}
	private string? _zStack;

	[DefaultValue(null)]
	public IImmutableList<string>? Positions
	{
		get => GetProperty(ref _positions);
		set => SetProperty(ref _positions, value);
	}
	private IImmutableList<string>? _positions;

	[JsonIgnore]
	public bool PositionsAll => Positions == null;

	/// <summary>
	/// Stored in JSON as the enum member name, not its number.
	/// </summary>
	[JsonConverter(typeof(JsonStringEnumConverter))]
	[DefaultValue(MicroscopeCommon.Models.ViewOptions.None)]
	public MicroscopeCommon.Models.ViewOptions Views
	{
		get => GetProperty(ref _views);
		set => SetProperty(ref _views, value);
	}
	private MicroscopeCommon.Models.ViewOptions _views;

	/// <summary>
	/// Has no setter, so only the constructor fills this list; CopyFrom and Reset change its items
	/// but never its length.
	/// </summary>
	public IImmutableList<DeviceSettings> DeviceSettings { get; }

	public required IImmutableList<ChannelSettings> Channels { get; init; }

    public object Clone()
	{
		lock (ObjectLock)
		{
			// Devices and channels are cloned one by one, and the constructor then makes the new
			// profile their owner; the Positions list is shared.
			var deviceSettingsBuilder = ImmutableArray.CreateBuilder<DeviceSettings>();
			foreach (var deviceSetting in DeviceSettings)
			{
				deviceSettingsBuilder.Add((DeviceSettings)deviceSetting.Clone());
			}

			var channelSettingsBuilder = ImmutableArray.CreateBuilder<ChannelSettings>();
			foreach (var channel in Channels)
			{
				var channelSettings = (ChannelSettings)channel.Clone();
				channelSettingsBuilder.Add(channelSettings);
			}

			var clonedObject =
				new SettingsProfile(Name, deviceSettingsBuilder.ToImmutable(), channelSettingsBuilder.ToImmutable())
				{
					Enabled = Enabled,

					ZStack = ZStack,

					Positions = Positions,
					
					Views = Views,
					
					ModifiedVersion = ModifiedVersion
				};

			return clonedObject;
		}
	}

	public void Reset(int index)
	{
		lock (ObjectLock)
		{
			Name = GetDefaultName(index);
			Enabled = false;

			ZStack = null;
			
			Positions = null;
			
			Views = MicroscopeCommon.Models.ViewOptions.None;

			foreach (var item in DeviceSettings)
			{
				item.Reset();
			}
			
			// Channels are numbered from 1, so the third channel gets Reset(3).
			for (var i = 0; i < Channels.Count; i++)
			{
				Channels[i].Reset(i + 1);
			}
		}
	}

	public void CopyFrom(SettingsProfile settings)
	{
		lock (ObjectLock)
		{
			lock (settings.ObjectLock)
			{
				Name = settings.Name;
				Enabled = settings.Enabled;
				
				ZStack = settings.ZStack;
				
				Positions = settings.Positions;

				Views = settings.Views;

				foreach (var deviceSettings in DeviceSettings)
				{
					// Takes the first source device with the same Name; source devices with no
					// match here are ignored.
					var otherDeviceSettings = settings.DeviceSettings.FirstOrDefault(item => item.Name == deviceSettings.Name);
					if (otherDeviceSettings is not null)
					{
						deviceSettings.CopyFrom(otherDeviceSettings);
					}
					else
					{
						deviceSettings.Reset();
					}
				}

				// For example, with 4 channels here and 2 in the source, channels 0 and 1 are
				// copied, and channels 2 and 3 are reset as 3 and 4; extra source channels are
				// ignored.
				for (var i = 0; i < Channels.Count; i++)
				{
					if (i < settings.Channels.Count)
					{
						Channels[i].CopyFrom(settings.Channels[i]);
					}
					else
					{
						Channels[i].Reset(i + 1);
					}
				}
			}
		}
	}

	private static string GetDefaultName(int index)
	{
		return $"Settings {index}";
	}

	private static IImmutableList<DeviceSettings> CreateDeviceSettings(IImmutableList<Tuple<string, string>> deviceSettingsInfo)
	{
		var deviceSettingsBuilder = ImmutableArray.CreateBuilder<DeviceSettings>();
		foreach (var deviceSettingInfo in deviceSettingsInfo)
		{
			// Each tuple's Item2 goes in as the first constructor argument and Item1 as the
			// second.
			deviceSettingsBuilder.Add(new TimeLapseController.Models.Settings.DeviceSettings(deviceSettingInfo.Item2, deviceSettingInfo.Item1));
		}

		return deviceSettingsBuilder.ToImmutable();
	}
}
