/*
 * Carries one settings profile back to the caller, with its device settings already flattened into
 * a dictionary keyed by device name.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;
using MicroscopeCommon.Models;
using MicroscopeCommon.Models.Commands;

namespace TimeLapseController.Services.TimeLapseController.Models.Commands;

internal class GetSettingsProfileResponse : BaseResponse
{
    public required string Name { get; init; }
    public required bool Enabled { get; init; }
    public required string ZStack { get; init; }
    public required IImmutableList<string> Positions { get; init; }

    /// <summary>
    /// Views is written as its enum name by both JSON serializers, so either library produces the
    /// same text.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public required ViewOptions Views { get; init; }

    public required IImmutableDictionary<string, string> SettableDeviceSettings { get; init; }
}
