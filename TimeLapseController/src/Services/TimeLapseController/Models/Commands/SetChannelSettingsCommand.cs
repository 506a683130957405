/*
 * Validates and applies a partial update to one channel inside a settings profile, identified by
 * SettingsProfile and Name. Apply first locates the profile and channel and snapshots the
 * profile's channel names under the acquisition settings lock. It then validates the supplied
 * values against that snapshot and the devices on source without holding any lock. Finally it
 * writes the non-null values under the channel's own lock, so the two locks are never held at
 * once. Any failure returns a BaseResponse with a message, and null properties leave the current
 * value untouched.
 */
using AcquisitionController.Services.Devices;
using ImageIO.Models;
using MicroscopeCommon.Models.Commands;
using MicroscopeCommon.Services.Devices;
using SoftwareCommon.Utilities;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Text.Json.Serialization;
using TimeLapseController.Models.Settings;
using TimeLapseController.Utilities;

namespace TimeLapseController.Services.TimeLapseController.Models.Commands
{
    internal class SetChannelSettingsCommand : BaseCommand<TimeLapseController>
    {
        public required string SettingsProfile { get; init; }

        public required string Name { get; init; }

        [DefaultValue(null)] public string? NewName { get; init; }

        [DefaultValue(null)] public bool? Enabled { get; init; }

        [DefaultValue(null)] public int? AcquireNthTimePoint { get; init; }

        [DefaultValue(null)]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ImageColor? Color { get; init; }

        [DefaultValue(null)] public string? Illumination { get; init; }

        [DefaultValue(null)] public string? Exposure { get; init; }

        [DefaultValue(null)] public IImmutableDictionary<string, string>? SettableDeviceSettings { get; init; }

        public override IResponse Apply(TimeLapseController source, CancellationToken ct)
        {
            // Check channel exists and copy names to prevent deadlocks
            ChannelSettings channelSettings;
            // Snapshot of the profile's channel names, read later to reject duplicate new names
            // without taking the acquisition lock again.
            IImmutableList<string> channelNames;
            lock (source.AcquisitionSettings.ObjectLock)
            {
                var settingsProfile =
                    source.AcquisitionSettings.SettingsProfiles.FirstOrDefault(sp => sp.Name == SettingsProfile);
                if (settingsProfile is null)
                    return new BaseResponse($"Settings profile '{SettingsProfile}' does not exist.");

                // The null-forgiving operator only silences the compiler; a missing channel still
                // yields null and is caught just below.
                channelSettings = settingsProfile.Channels.FirstOrDefault(cs => cs.Name == Name)!;
                if (channelSettings is null)
                    return new BaseResponse(
                        $"Channel settings '{Name}' do not exist in settings profile '{SettingsProfile}'.");

                channelNames = settingsProfile.Channels.Select(cs => cs.Name).ToImmutableList();
            }

            // Validation
            if (NewName is not null)
            {
                if (string.IsNullOrEmpty(NewName)) return new BaseResponse("Name must be defined.");

                if (!Validation.IsValidFileName(NewName))
                    return new BaseResponse("Name cannot contain characters not allowed in file names.");

                if (NewName.Contains('_')) return new BaseResponse("Name cannot contain '_' character.");

                // The snapshot includes this channel itself, so renaming a channel to its current
                // name is rejected as already existing.
                if (channelNames.Contains(NewName)) return new BaseResponse($"Channel '{NewName}' already exists.");
            }

            // Only values listed in NthTimePointUtils.Values pass, and the error message lists
            // them all, joined with commas.
            if (AcquireNthTimePoint is not null && !NthTimePointUtils.Values.Contains((int)AcquireNthTimePoint))
                return new BaseResponse($"AcquireNthTimePoint must be one of {string.Join(", ", NthTimePointUtils.Values)}.");

            // Illumination and Exposure must name settings already known to the acquisition
            // controller device, while Enabled and Color are written without any check.
            if (Illumination is not null &&
                !source.AcquisitionControllerComponent.Device.IlluminationSettings.Names.Contains(Illumination))
                return new BaseResponse($"Illumination settings '{Illumination}' do not exist.");
            if (Exposure is not null &&
                !source.AcquisitionControllerComponent.Device.ExposureSettings.Names.Contains(Exposure))
                return new BaseResponse($"Exposure settings '{Exposure}' do not exist.");

            if (SettableDeviceSettings is not null)
                foreach ((var name, var settings) in SettableDeviceSettings)
                {
                    // The key must resolve to a settable device and the value must be one of that
                    // device's setting names, the same rule the acquisition and profile commands
                    // apply.
                    var settableDevice = source.GetSettableDevices(name)?[0];
                    if (settableDevice is null) return new BaseResponse($"Device '{name}' does not exist.");

                    if (!settableDevice.Settings.Names.Contains(settings))
                        return new BaseResponse(
                            $"Settable device setting '{settings}' does not exist for device '{name}'.");
                }

            // Set ...
            lock (channelSettings.ObjectLock)
            {
                // Name
                if (NewName is not null) channelSettings.Name = NewName;

                // Enabled
                if (Enabled is not null) channelSettings.Enabled = (bool)Enabled;

                // NthTimePoint
                if (AcquireNthTimePoint is not null)
                    channelSettings.AcquireNthTimePoint = (int)AcquireNthTimePoint;

                // Color
                if (Color is not null) channelSettings.Color = (ImageColor)Color;

                // Illumination
                if (Illumination is not null) channelSettings.Illumination = Illumination;

                // Exposure
                if (Exposure is not null) channelSettings.Exposure = Exposure;

                // Settable device settings
                if (SettableDeviceSettings is not null)
                    foreach ((var deviceName, var settings) in SettableDeviceSettings)
                    {
                        // The channel must already hold a device settings entry with this name.
                        // Returning here leaves the properties assigned above, and any earlier
                        // entries, already written.
                        var deviceSettings = channelSettings.DeviceSettings.FirstOrDefault(ds =>
                            ds.Name == deviceName);

                        if (deviceSettings is null)
                            return new BaseResponse(
                                $"Device settings '{deviceName}' do not exist for channel '{Name}'.");

                        deviceSettings.Settings = settings;
                    }
            }

            return new BaseResponse();
        }
    }
}
