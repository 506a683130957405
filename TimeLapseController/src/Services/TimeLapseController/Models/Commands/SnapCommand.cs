/*
 * Takes one snapshot on the controller. Every optional override is passed unchanged to
 * SnapAndWait, and its return value becomes the response's error message. Overrides left at their
 * null default are passed as null, and Fast defaults to false.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Threading;
using MicroscopeCommon.Models;
using MicroscopeCommon.Models.Commands;
using TimeLapseController.Models.Settings;

namespace TimeLapseController.Services.TimeLapseController.Models.Commands;

internal class SnapCommand : BaseCommand<TimeLapseController>
{
    [DefaultValue(null)]
    public bool? Illumination1 { get; init; }

    [DefaultValue(null)]
    public bool? Illumination2 { get; init; }

    [DefaultValue(null)]
    public int? ExposureTime { get; init; }

    [DefaultValue(null)]
    public int? ScanRange { get; init; }

    [DefaultValue(null)]
    public bool? ScanFullFOV { get; init; }

    /// <summary>
    /// Read and written by enum name rather than by number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [DefaultValue(null)]
    public ViewOptions? Views { get; init; }

    [DefaultValue(null)]
    public IImmutableDictionary<string, string>? SettableDeviceSettings { get; init; }

    [DefaultValue(false)]
    public bool Fast { get; init; }

    /// <summary>
    /// The cancellation token is not forwarded to SnapAndWait.
    /// </summary>
    public override IResponse Apply(TimeLapseController source, CancellationToken ct)
    {
        return new BaseResponse(
            source.SnapAndWait(Illumination1, Illumination2, ExposureTime, ScanRange, ScanFullFOV, Views, SettableDeviceSettings, Fast));
    }
}
