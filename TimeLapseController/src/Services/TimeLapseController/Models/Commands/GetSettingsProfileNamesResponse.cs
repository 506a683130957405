/*
 * Response listing settings profile names, as returned by GetSettingsProfileNamesCommand.
 */
using System.Collections.Immutable;
using MicroscopeCommon.Models.Commands;

namespace TimeLapseController.Services.TimeLapseController.Models.Commands;

internal class GetSettingsProfileNamesResponse : BaseResponse
{
    public required IImmutableList<string> Names { get; init; }
}
