/*
 * Reads the controller's acquisition settings under their shared lock and returns them as one
 * snapshot response: time interval, repetition count, experiment name, and the device settings
 * keyed by device name.
 */
namespace TimeLapseController.Services.TimeLapseController.Models.Commands;

using MicroscopeCommon.Models.Commands;
using SoftwareCommon.Models.Core;
using System.Collections.Immutable;
using System.Threading;
using global::TimeLapseController.Models.Settings;

internal class GetAcquisitionSettingsCommand : BaseCommand<TimeLapseController>
{
    public override IResponse Apply(TimeLapseController source, CancellationToken ct)
    {
        // All values are read inside one ObjectLock section, so they come from a single state for
        // any other code that takes the same lock.
        lock (source.AcquisitionSettings.ObjectLock)
        {
            // ToImmutableDictionary throws ArgumentException when two entries share a Name, so
            // device names must be unique within DeviceSettings.
            ImmutableDictionary<string, string> settableDeviceSettings = source.AcquisitionSettings.DeviceSettings
                .ToImmutableDictionary(
                      (DeviceSettings ds) => ds.Name,
                      (DeviceSettings ds) => ds.Settings);

            return new GetAcquisitionSettingsResponse
            {
                TimeInterval          = source.AcquisitionSettings.TimeInterval,
                Repetitions           = source.AcquisitionSettings.Repetitions,
                ExperimentName        = source.AcquisitionSettings.ExperimentName,
                SettableDeviceSettings = settableDeviceSettings
            };
        }
    }
}

internal class GetAcquisitionSettingsResponse : BaseResponse
{
    public required double                        TimeInterval          { get; init; }
    public required int                           Repetitions           { get; init; }
    public required string                        ExperimentName        { get; init; }
    public required IImmutableDictionary<string, string> SettableDeviceSettings { get; init; }

    /// <summary>
    /// No error message is passed here; this response type stands only for success.
    /// </summary>
    public GetAcquisitionSettingsResponse() : base(null!) {}
}
