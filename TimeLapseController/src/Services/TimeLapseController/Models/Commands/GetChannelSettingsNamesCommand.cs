/*
 * Lists the channel names of one named settings profile, in the profile's channel order. The read
 * happens under the acquisition settings lock, and an unknown profile name produces an error
 * response.
 */
namespace TimeLapseController.Services.TimeLapseController.Models.Commands;

using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

using MicroscopeCommon.Models.Commands;
using SoftwareCommon.Models.Core;

using global::TimeLapseController.Models.Settings;

internal class GetChannelSettingsNamesCommand : BaseCommand<TimeLapseController>
{
    public required string SettingsProfile { get; init; }

    public override IResponse Apply(TimeLapseController source, CancellationToken ct)
    {
        lock (source.AcquisitionSettings.ObjectLock)
        {
            SettingsProfile? settingsProfile = source.AcquisitionSettings.SettingsProfiles
                  .FirstOrDefault(sp => sp.Name == this.SettingsProfile);

            if (settingsProfile == null)
            {
                // The matching rule is the same as in the other profile lookups: exact name, and
                // the first match wins.
                return new BaseResponse($"Settings profile '{this.SettingsProfile}' does not exist.");
            }

            // AsImmutableArray wraps the freshly built array without copying it. Nothing else
            // holds that array, so the wrapper stays truly immutable. A profile with no channels
            // yields an empty list.
            ImmutableArray<string> result =
                ImmutableCollectionsMarshal.AsImmutableArray(settingsProfile.Channels.Select(c => c.Name).ToArray());

            return new GetChannelSettingsNamesResponse
            {
                Names = result
            };
        }
    }
}

internal class GetChannelSettingsNamesResponse : BaseResponse
{
    public required IImmutableList<string> Names { get; init; }

    public GetChannelSettingsNamesResponse() : base(null!) {}
}
