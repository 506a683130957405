/*
 * Applying this command copies the controller's photomanipulation settings into a
 * GetPhotomanipulationSettingsResponse, reading them while holding that settings object's own
 * lock.
 */
using System.Collections.Immutable;
using System.Threading;
using MicroscopeCommon.Models.Commands;

namespace TimeLapseController.Services.TimeLapseController.Models.Commands;

internal class GetPhotomanipulationSettingsCommand
    : BaseCommand<TimeLapseController>
{
    public override IResponse Apply(TimeLapseController source, CancellationToken ct)
    {
        // All six values are read inside one lock, so the response is a single consistent snapshot
        // as long as writers take the same ObjectLock.
        lock (source.AcquisitionSettings.Photomanipulation.ObjectLock)
            return new GetPhotomanipulationSettingsResponse
            {
                IlluminationInternal = source.AcquisitionSettings.Photomanipulation.IlluminationInternal,
                Illumination = source.AcquisitionSettings.Photomanipulation.Illumination,
                IlluminationFilter = source.AcquisitionSettings.Photomanipulation.IlluminationFilter,
                IlluminationIntensityExternal = source.AcquisitionSettings.Photomanipulation.IlluminationIntensityExternal,
                Positions = source.AcquisitionSettings.Photomanipulation.Positions,
                TimePoints = source.AcquisitionSettings.Photomanipulation.TimePoints
            };
    }
}

internal class GetPhotomanipulationSettingsResponse : BaseResponse
{
    public required bool IlluminationInternal { get; init; }
    public required string Illumination { get; init; }
    public required string IlluminationFilter { get; init; }
    /// <summary>
    /// Unlike its neighbours this property is not required, so a response built without setting it
    /// reads 0.
    /// </summary>
    public double IlluminationIntensityExternal { get; init; }
    public required IImmutableList<string> Positions { get; init; }
    public required IImmutableList<int> TimePoints { get; init; }
}
