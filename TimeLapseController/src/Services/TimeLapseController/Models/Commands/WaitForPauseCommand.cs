/*
 * Blocks until the controller pauses after a position or the timeout elapses, then reports the
 * position, the time point and whether it timed out. Timeout defaults to -1, and any value below
 * -1 is rejected with an error response without calling the controller. The controller's tuple
 * gives success in Item1, the position in Item2 and the time point in Item3.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using MicroscopeCommon.Models.Commands;

namespace TimeLapseController.Services.TimeLapseController.Models.Commands;

internal class WaitForPauseCommand : BaseCommand<TimeLapseController>
{
    [DefaultValue(-1)]
    public int Timeout { get; init; } = -1;

    public override IResponse Apply(TimeLapseController source, CancellationToken ct)
    {
        if (Timeout < -1)
        {
            return new WaitForPauseResponse($"'{CommandName}' command is not valid, Timeout value must be larger or equal to -1.");
        }

        // The cancellation token is passed through so the wait can be cancelled.
        var result = source.WaitForPauseAfterPosition(Timeout, ct);
        return new WaitForPauseResponse
        {
            Position = result.Item2,
            TimePoint = result.Item3,
            Timeout = !result.Item1
        };
    }
}

/// <summary>
/// The error constructor fills the required members with an empty result: Position null, TimePoint
/// 0 and Timeout false.
/// </summary>
internal class WaitForPauseResponse : BaseResponse
{
    [SetsRequiredMembers]
    public WaitForPauseResponse(string? errorMessage = null)
        : base(errorMessage)
    {
        Position = null;
        TimePoint = 0;
        Timeout = false;
    }

    public required string? Position { get; init; }

    public required int TimePoint { get; init; }

    public required bool Timeout { get; init; }
}
