/*
 * Looks up one channel by name inside a named settings profile and returns a snapshot of its
 * settings. Both lookups run under the acquisition settings lock. A missing profile or a missing
 * channel produces an error response rather than an exception.
 */
namespace TimeLapseController.Services.TimeLapseController.Models.Commands;

using MicroscopeCommon.Models.Commands;
using SoftwareCommon.Models.Core;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using global::TimeLapseController.Models.Settings;

internal class GetChannelSettingsCommand : BaseCommand<TimeLapseController>
{
    /// <summary>
    /// Name of the profile to search, matched exactly against SettingsProfile.Name.
    /// </summary>
    public required string SettingsProfile { get; init; }

    /// <summary>
    /// Channel name, matched exactly within the chosen profile.
    /// </summary>
    public required string Name { get; init; }

    public override IResponse Apply(TimeLapseController source, CancellationToken ct)
    {
        lock (source.AcquisitionSettings.ObjectLock)
        {
            // If several profiles share a name, the first one in the list wins.
            SettingsProfile? settingsProfile = source.AcquisitionSettings.SettingsProfiles
                .FirstOrDefault(sp => sp.Name == this.SettingsProfile);

            if (settingsProfile == null)
            {
                return new BaseResponse($"Settings profile '{this.SettingsProfile}' does not exist.");
            }

            // The profile is checked before this step, so a missing channel gets its own error
            // message naming both the channel and the profile.
            ChannelSettings? channel = settingsProfile.Channels.FirstOrDefault(cs => cs.Name == this.Name);

            if (channel == null)
            {
                return new BaseResponse($"Channel settings '{this.Name}' do not exist in settings profile '{this.SettingsProfile}'.");
            }

            // Duplicate device names in this channel's DeviceSettings make ToImmutableDictionary
            // throw instead of returning a response.
            ImmutableDictionary<string, string> settableDeviceSettings = channel.DeviceSettings
                .ToImmutableDictionary(
                      (DeviceSettings ds) => ds.Name,
                      (DeviceSettings ds) => ds.Settings);

            // Built inside the lock, so every field reflects the same state of the channel.
            return new GetChannelSettingsResponse
            {
                Name                   = channel.Name,
                Enabled                = channel.Enabled,
                AcquireNthTimePoint    = channel.AcquireNthTimePoint,
                Color                  = channel.Color,
                Illumination           = channel.Illumination,
                Exposure               = channel.Exposure,
                SettableDeviceSettings = settableDeviceSettings
            };
        }
    }
}
