using System.Collections.Immutable;
using MicroscopeCommon.Models.Commands;

namespace TimeLapseController.Services.TimeLapseController.Models.Commands;

internal record GetSettingsProfileNamesResponse : BaseResponse
{
    public required IImmutableList<string> Names { get; init; }
}
