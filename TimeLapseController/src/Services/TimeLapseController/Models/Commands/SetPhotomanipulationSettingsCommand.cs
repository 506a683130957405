/*
 * Validates and applies a partial update of the photomanipulation settings held in the acquisition
 * settings, optionally copying the same changes into the active acquisition settings. Illumination
 * and filter names are checked against the acquisition controller device and the illumination
 * filter wheel. Positions are checked against the stage's position settings, and time points
 * against the configured repetition count. Positions and TimePoints each pair with an All flag:
 * true clears the list to null, and false requires a list. Values are written under the
 * photomanipulation lock only after all checks pass.
 */
using AcquisitionController.Services.Devices;
using MicroscopeCommon.Models.Commands;
using StageXYZ.Services.Devices;
using System.Collections.Immutable;
using System.ComponentModel;

namespace TimeLapseController.Services.TimeLapseController.Models.Commands
{
    internal class SetPhotomanipulationSettingsCommand : BaseCommand<TimeLapseController>
    {
        [DefaultValue(null)] public bool? IlluminationInternal { get; init; }

        [DefaultValue(null)] public string? Illumination { get; init; }

        [DefaultValue(null)] public string? IlluminationFilter { get; init; }

        [DefaultValue(null)] public double? IlluminationIntensityExternal { get; init; }

        [DefaultValue(null)] public IImmutableList<string>? Positions { get; set; }

        [DefaultValue(null)] public bool? PositionsAll { get; set; }

        [DefaultValue(null)] public IImmutableList<int>? TimePoints { get; set; }

        [DefaultValue(null)] public bool? TimePointsAll { get; set; }

        /// <summary>
        /// When true, the same changes are also written into source.ActiveAcquisitionSettings after
        /// the stored settings have been updated.
        /// </summary>
        [DefaultValue(false)] public bool ApplyNow { get; init; }

        public override IResponse Apply(TimeLapseController source, CancellationToken ct)
        {
            // Validation
            if (Illumination is not null &&
                !source.AcquisitionControllerComponent.Device.IlluminationSettings.Names.Contains(Illumination))
                return new BaseResponse($"Illumination '{Illumination}' does not exist.");

            // When there is no filter wheel, the null-conditional chain yields null, which is not
            // true, so every filter name is rejected.
            if (IlluminationFilter is not null &&
                source.IlluminationFilterWheelDevice?.Settings.Names.Contains(IlluminationFilter) != true)
                return new BaseResponse($"Illumination filter '{IlluminationFilter}' does not exist.");

            // 0 (no external intensity, the default) or 1 to 100 inclusive passes.
            if (IlluminationIntensityExternal is not 0.0 and (< 1.0 or > 100.0))
                return new BaseResponse(
                    "External illumination intensity must be between 1 and 100 or equal to 0.");

            // Every listed position must exist. An empty list passes and is stored as an empty
            // list, unlike PositionsAll true, which stores null.
            if (Positions is not null)
                foreach (var position in Positions)
                    if (!source.StageXYZComponent.Device.PositionSettings.Names.Contains(position))
                        return new BaseResponse($"Position '{position}' does not exist.");
            // Positions are validated before this consistency check, so an unknown position is
            // reported even when the flags also conflict.
            if (PositionsAll is not null)
            {
                if (PositionsAll == true && Positions is not null)
                    return new BaseResponse("Positions must be null when PositionsAll is true.");
                if (PositionsAll == false && Positions is null)
                    return new BaseResponse("Positions must be defined when PositionsAll is false.");
            }

            // Valid time points run from 1 to Repetitions minus 1. With Repetitions = 10, points 1
            // through 9 pass while 0 and 10 fail.
            if (TimePoints is not null)
                foreach (var timePoint in TimePoints)
                    if (timePoint < 1 || timePoint >= source.AcquisitionSettings.Repetitions)
                        return new BaseResponse($"Time point '{timePoint}' is out of range.");
            if (TimePointsAll is not null)
            {
                if (TimePointsAll == true && TimePoints is not null)
                    return new BaseResponse("TimePoints must be null when TimePointsAll is true.");
                if (TimePointsAll == false && TimePoints is null)
                    return new BaseResponse("TimePoints must be defined when TimePointsAll is false.");
            }

            // Set settings ...
            lock (source.AcquisitionSettings.Photomanipulation.ObjectLock)
            {
                // Each assignment runs only for a supplied value, so omitted properties keep their
                // stored values; a null IlluminationIntensityExternal also passed the range check
                // above.
                if (IlluminationInternal is not null)
                    source.AcquisitionSettings.Photomanipulation.IlluminationInternal =
                        (bool)IlluminationInternal;

                if (Illumination is not null)
                    source.AcquisitionSettings.Photomanipulation.Illumination = Illumination;

                if (IlluminationFilter is not null)
                    source.AcquisitionSettings.Photomanipulation.IlluminationFilter = IlluminationFilter;

                if (IlluminationIntensityExternal is not null)
                    source.AcquisitionSettings.Photomanipulation.IlluminationIntensityExternal =
                        (double)IlluminationIntensityExternal;

                if (Positions is not null) source.AcquisitionSettings.Photomanipulation.Positions = Positions;
                // Validation forbids Positions together with PositionsAll true, so at most one of
                // these two lines writes. PositionsAll false with a list simply stores the list.
                if (PositionsAll == true) source.AcquisitionSettings.Photomanipulation.Positions = null;

                if (TimePoints is not null) source.AcquisitionSettings.Photomanipulation.TimePoints = TimePoints;
                if (TimePointsAll == true) source.AcquisitionSettings.Photomanipulation.TimePoints = null;
            }

            // Apply if requested
            if (ApplyNow)
            {
                // The active settings are updated under their own lock, taken after the stored
                // settings' lock is released, following the same null and All-flag rules as the
                // block above.
                var photomanipulationSettings = source.ActiveAcquisitionSettings.Photomanipulation;

                lock (photomanipulationSettings.ObjectLock)
                {
                    if (IlluminationInternal is not null)
                        photomanipulationSettings.IlluminationInternal =
                            (bool)IlluminationInternal;

                    if (Illumination is not null)
                        photomanipulationSettings.Illumination = Illumination;

                    if (IlluminationFilter is not null)
                        photomanipulationSettings.IlluminationFilter = IlluminationFilter;

                    if (IlluminationIntensityExternal is not null)
                        photomanipulationSettings.IlluminationIntensityExternal =
                            (double)IlluminationIntensityExternal;

                    if (Positions is not null)
                        photomanipulationSettings.Positions = Positions;
                    if (PositionsAll == true)
                        photomanipulationSettings.Positions = null;

                    if (TimePoints is not null)
                        photomanipulationSettings.TimePoints = TimePoints;
                    if (TimePointsAll == true)
                        photomanipulationSettings.TimePoints = null;
                }
            }

            return new BaseResponse();
        }
    }
}
