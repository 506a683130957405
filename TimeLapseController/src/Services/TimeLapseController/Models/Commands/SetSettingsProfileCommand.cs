/*
 * Validates and applies a partial update to one settings profile, found by Name within the
 * acquisition settings. Apply locates the profile and snapshots all profile names under the
 * acquisition settings lock. It then validates the supplied values against that snapshot and
 * against the stage and settable devices outside any lock, and writes the non-null values under
 * the profile's own lock. ZStack pairs with IsSinglePlane and Positions with PositionsAll: a true
 * flag clears the value to null, and a false flag requires it. Views and Enabled are written
 * without checks.
 */
using AcquisitionController.Services.Devices;
using MicroscopeCommon.Models;
using MicroscopeCommon.Models.Commands;
using StageXYZ.Services.Devices;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Text.Json.Serialization;
using SoftwareCommon.Utilities;
using TimeLapseController.Models.Settings;

namespace TimeLapseController.Services.TimeLapseController.Models.Commands
{
    internal class SetSettingsProfileCommand : BaseCommand<TimeLapseController>
    {
        public required string Name { get; init; }

        [DefaultValue(null)] public string? NewName { get; set; }

        [DefaultValue(null)] public bool? Enabled { get; set; }

        [DefaultValue(null)] public string? ZStack { get; set; }

        [DefaultValue(null)] public bool? IsSinglePlane { get; set; }

        [DefaultValue(null)] public IImmutableList<string>? Positions { get; set; }

        [DefaultValue(null)] public bool? PositionsAll { get; set; }

        [DefaultValue(null)]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ViewOptions? Views { get; set; }
        
        [DefaultValue(null)] public IImmutableDictionary<string, string>? SettableDeviceSettings { get; init; }

        public override IResponse Apply(TimeLapseController source, CancellationToken ct)
        {
            // Check profile exists and copy names to prevent deadlocks
            SettingsProfile settingsProfileSettings;
            // Snapshot of every profile's name, used below to reject a NewName that is already
            // taken, including this profile's current name.
            IImmutableList<string> profileNames;
            lock (source.AcquisitionSettings.ObjectLock)
            {
                var settingsProfile =
                    source.AcquisitionSettings.SettingsProfiles.FirstOrDefault(sp => sp.Name == Name);
                if (settingsProfile is null)
                    return new BaseResponse($"Settings profile '{Name}' does not exist.");

                settingsProfileSettings = settingsProfile;

                profileNames = source.AcquisitionSettings.SettingsProfiles.Select(sp => sp.Name).ToImmutableList();
            }

            // Validation
            if (NewName is not null)
            {
                // Only an empty string is rejected here; every other name goes on to the
                // file-name, underscore and uniqueness checks.
                if (string.IsNullOrEmpty(NewName)) return new BaseResponse("Name must be defined.");

                if (!Validation.IsValidFileName(NewName))
                    return new BaseResponse("Name cannot contain characters not allowed in file names.");

                if (NewName.Contains('_')) return new BaseResponse("Name cannot contain '_' character.");

                if (profileNames.Contains(NewName))
                    return new BaseResponse($"Settings profile '{NewName}' already exists.");
            }

            // The z-stack name must exist in the stage's z-stack settings. IsSinglePlane true with
            // no ZStack passes and clears the profile's z-stack.
            if (ZStack is not null && !source.StageXYZComponent.Device.ZStackSettings.Names.Contains(ZStack))
                return new BaseResponse($"Z-Stack settings '{ZStack}' do not exist.");

            if (IsSinglePlane is not null)
            {
                if (IsSinglePlane == true && ZStack is not null)
                    return new BaseResponse("ZStack must be null when IsSinglePlane is true.");

                if (IsSinglePlane == false && ZStack is null)
                    return new BaseResponse("ZStack must be defined when IsSinglePlane is false.");
            }

            // Each position must be a known stage position. As with ZStack, the All flag is only
            // checked for consistency after the names have been validated.
            if (Positions is not null)
                foreach (var position in Positions)
                    if (!source.StageXYZComponent.Device.PositionSettings.Names.Contains(position))
                        return new BaseResponse($"Position '{position}' does not exist.");
            if (PositionsAll is not null)
            {
                if (PositionsAll == true && Positions is not null)
                    return new BaseResponse("Positions must be null when PositionsAll is true.");
                if (PositionsAll == false && Positions is null)
                    return new BaseResponse("Positions must be defined when PositionsAll is false.");
            }

            if (SettableDeviceSettings is not null)
                foreach ((var name, var settings) in SettableDeviceSettings)
                {
                    // The key must resolve to a settable device, and its value must be one of that
                    // device's setting names.
                    var settableDevice = source.GetSettableDevices(name)?[0];
                    if (settableDevice is null) return new BaseResponse($"Device '{name}' does not exist.");

                    if (!settableDevice.Settings.Names.Contains(settings))
                        return new BaseResponse(
                            $"Settable device setting '{settings}' does not exist for device '{name}'.");
                }

            // Set settings ...
            lock (settingsProfileSettings.ObjectLock)
            {
                if (NewName is not null) settingsProfileSettings.Name = NewName;
                if (Enabled is not null) settingsProfileSettings.Enabled = (bool)Enabled;

                if (ZStack is not null) settingsProfileSettings.ZStack = ZStack;
                // Validation rules out ZStack together with IsSinglePlane true, so this line
                // clears the z-stack only when no new one was given.
                if (IsSinglePlane is not null && (bool)IsSinglePlane) settingsProfileSettings.ZStack = null;

                if (Positions is not null) settingsProfileSettings.Positions = Positions;
                if (PositionsAll == true) settingsProfileSettings.Positions = null;

                // Views is accepted without validation, and in JSON it is written as the enum
                // member's name through the string enum converter on the property.
                if(Views is not null) settingsProfileSettings.Views = (ViewOptions)Views;

                if (SettableDeviceSettings is not null)
                    foreach ((var deviceName, var settings) in SettableDeviceSettings)
                    {
                        // The profile must already hold a device settings entry for this device.
                        // If it does not, the response returns after the earlier fields in this
                        // block have already been assigned.
                        var deviceSettings = settingsProfileSettings.DeviceSettings.FirstOrDefault(ds =>
                            ds.Name == deviceName);

                        if (deviceSettings is null)
                            return new BaseResponse(
                                $"Device settings '{deviceName}' do not exist for settings profile '{Name}'.");

                        deviceSettings.Settings = settings;
                    }
            }

            return new BaseResponse();
        }
    }
}
