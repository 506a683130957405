/*
 * Two commands read settings profiles from the controller's AcquisitionSettings under its
 * ObjectLock: one returns a single profile looked up by Name, the other returns every profile's
 * name. The lookup turns the profile's device settings into a name-to-settings dictionary before
 * building the response.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using MicroscopeCommon.Models;
using MicroscopeCommon.Models.Commands;

namespace TimeLapseController.Services.TimeLapseController.Models.Commands;

internal class GetSettingsProfileCommand
    : BaseCommand<TimeLapseController>
{
    public required string Name { get; set; }

    public override IResponse Apply(TimeLapseController source, CancellationToken ct)
    {
        lock (source.AcquisitionSettings.ObjectLock)
        {
            // Takes the first profile whose name matches exactly and case-sensitively; later
            // profiles with the same name are never returned.
            var settingsProfile = source.AcquisitionSettings.SettingsProfiles.FirstOrDefault(
                (sp) => sp.Name == this.Name
            );
            // An unknown name yields a BaseResponse carrying a message instead of a
            // GetSettingsProfileResponse, so callers must check the response type.
            if (settingsProfile == null)
                return new BaseResponse($"Settings profile '{Name}' does not exist.");

            // ToImmutableDictionary throws ArgumentException if two device settings share a Name,
            // so device names within a profile must be unique.
            var deviceSettings = settingsProfile.DeviceSettings.ToImmutableDictionary(
                (ds) => ds.Name, (ds) => ds.Settings
            );
            
            return new GetSettingsProfileResponse
            {
                Name = settingsProfile.Name,
                Enabled = settingsProfile.Enabled,
                ZStack = settingsProfile.ZStack,
                Positions = settingsProfile.Positions,
                Views = settingsProfile.Views,
                SettableDeviceSettings = deviceSettings,
            };
        }
    }
}

internal class GetSettingsProfileNamesCommand
    : BaseCommand<TimeLapseController>
{
    public override IResponse Apply(TimeLapseController source, CancellationToken ct)
    {
        lock (source.AcquisitionSettings.ObjectLock)
        {
            // Names come back in the order the profiles are stored, duplicates included.
            var settingsProfileNames = source.AcquisitionSettings.SettingsProfiles.Select(
                (sp) => sp.Name
            ).ToArray();
            
            return new GetSettingsProfileNamesResponse
            {
                Names = ImmutableCollectionsMarshal.AsImmutableArray(settingsProfileNames)
            };
        }
    }
}
