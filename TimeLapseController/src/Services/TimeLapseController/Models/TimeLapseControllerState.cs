/*
 * Immutable snapshot of the controller's status with optional progress details. It can only be
 * built through the static factories, each of which fixes the status and decides which details may
 * be present. Only Error carries a message. Only Acquiring, Photomanipulation and Paused carry a
 * position. Error never carries a remaining time.
 */
namespace TimeLapseController.Services.TimeLapseController.Models;

public class TimeLapseControllerState
{
    /// <summary>
    /// The parameter order puts position before timePointDuration, and every factory passes its
    /// arguments in that order.
    /// </summary>
    private TimeLapseControllerState(
        TimeLapseControllerStatus status,
        string?                   errorMessage,
        int?                      timePoint,
        string?                   position,
        double?                   timePointDuration,
        double?                   waitingTime)
    {
        this.Status           = status;
        this.ErrorMessage     = errorMessage;
        this.TimePoint        = timePoint;
        this.TimePointDuration = timePointDuration;
        this.Position         = position;
        // The waitingTime argument is stored as RemainingTime.
        this.RemainingTime    = waitingTime;
    }

    public TimeLapseControllerStatus Status           { get; }
    public string?                   ErrorMessage     { get; }
    public int?                      TimePoint        { get; }
    public double?                   TimePointDuration { get; }
    public string?                   Position         { get; }
    public double?                   RemainingTime    { get; }

    /// <summary>
    /// All details are optional, so Ready() with no arguments gives a bare ready state.
    /// </summary>
    public static TimeLapseControllerState Ready(
        int?    timePoint         = null,
        double? timePointDuration = null,
        double? waitingTime       = null)
    {
        return new TimeLapseControllerState(
            TimeLapseControllerStatus.Ready,
            null,
            timePoint,
            null,
            timePointDuration,
            waitingTime);
    }

    public static TimeLapseControllerState Acquiring(int? timePoint = null, string? position = null, double? timePointDuration = null, double? waitingTime = null)
    {
        return new TimeLapseControllerState(
            TimeLapseControllerStatus.Acquiring,
            null,
            timePoint,
            position,
            timePointDuration,
            waitingTime);
    }
    
    /// <summary>
    /// Unlike Acquiring, the time point has no default and the position is a non-nullable string.
    /// </summary>
    public static TimeLapseControllerState Photomanipulation(int? timePoint, string position, double? timePointDuration = null, double? waitingTime = null)
    {
        return new TimeLapseControllerState(
            TimeLapseControllerStatus.Photomanipulation,
            null,
            timePoint,
            position,
            timePointDuration,
            waitingTime);
    }

    /// <summary>
    /// A position is never recorded while waiting, even though all three timing values are required
    /// arguments.
    /// </summary>
    public static TimeLapseControllerState Waiting(int? timePoint, double? timePointDuration, double? waitingTime)
    {
        return new TimeLapseControllerState(
            TimeLapseControllerStatus.Waiting,
            null,
            timePoint,
            null,
            timePointDuration,
            waitingTime);
    }

    /// <summary>
    /// The remaining time is dropped, so an error state always reports RemainingTime as null.
    /// </summary>
    public static TimeLapseControllerState Error(string errorMessage, int? timePoint = null, double? timePointDuration = null)
    {
        return new TimeLapseControllerState(
            TimeLapseControllerStatus.Error,
            errorMessage,
            timePoint,
            null,
            timePointDuration,
            null);
    }

    /// <summary>
    /// Keeps the position and both timing values, so a paused state can still show where the run
    /// stopped.
    /// </summary>
    public static TimeLapseControllerState Paused(int? timePoint, string? position, double? timePointDuration, double? waitingTime)
    {
        return new TimeLapseControllerState(
            TimeLapseControllerStatus.Paused,
            null,
            timePoint,
            position,
            timePointDuration,
            waitingTime);
    }
}
