/*
 * Carries one channel's settings back to the caller as a command response, adding name, enabled
 * flag, AcquireNthTimePoint, colour, illumination, exposure and device settings to what
 * BaseResponse holds.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;
using ImageIO.Models;
using MicroscopeCommon.Models.Commands;

namespace TimeLapseController.Services.TimeLapseController.Models.Commands;

internal class GetChannelSettingsResponse : BaseResponse
{
    public required string Name { get; init; }
    public required bool Enabled { get; init; }
    public required int AcquireNthTimePoint { get; init; }
    
    /// <summary>
    /// Both System.Text.Json and Newtonsoft.Json write Color as its enum name rather than its
    /// number, so the two serializers produce matching text.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public required ImageColor Color { get; init; }
    
    public required string Illumination { get; init; }
    public required string Exposure { get; init; }

    public required IImmutableDictionary<string, string> SettableDeviceSettings { get; init; }
}
