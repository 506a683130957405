/*
 * Paces time points at a fixed interval using Stopwatch timestamps. For each time point after the
 * first, the caller runs ReadyForNextTimePoint, then calls WaitTimePoint repeatedly until it
 * returns true. Calling these out of turn throws, and both throw after Close. Start times follow
 * an expected schedule, with the interval added each time, so lateness is not carried over. The
 * schedule resets to the actual start time after the first time point and after any pause.
 */
namespace TimeLapseController.Services.TimeLapseController.Utilities;

using System;
using System.Diagnostics;
using System.Threading;

internal class TimeLapseTimer
{
    private bool _closed;
    /// <summary>
    /// Stopwatch ticks. This is the scheduled start, which can differ from the actual start below.
    /// </summary>
    private long _currentTimePointExpectedStartTime;
    private long _currentTimePointStartTime;
    private bool _firstTimePoint = true;
    /// <summary>
    /// When set, the next completed wait re-anchors the schedule to the actual start time instead
    /// of advancing it by one interval.
    /// </summary>
    private bool _forgetDelay;
    /// <summary>
    /// Starts true so the first ReadyForNextTimePoint call is allowed without a preceding wait.
    /// </summary>
    private bool _hasWaited = true;
    private double _timeInterval;
    public double RemainingTime         { get; private set; }
    public double? CurrentTimePointDuration { get; private set; }

    public void ReadyForNextTimePoint(double timeInterval)
    {
        if (!this._hasWaited) {
            throw new Exception("Time point has to be waited for using WaitTimePoint method before calling ReadyForNextTimePoint.");
        }

        if (this._closed) {
            throw new Exception("Last time point was acquired.");
        }

        // On the first call the stored interval becomes 0 and _hasWaited stays true, so the caller
        // acquires at once without calling WaitTimePoint.
        if (this._firstTimePoint) {
            this._forgetDelay = true;

            long start = Stopwatch.GetTimestamp();

            this._currentTimePointExpectedStartTime = start;
            this._currentTimePointStartTime         = start;

            // Trick to start the first time point immediately without denying expected time
            // between time points.
            timeInterval = 0;

            this.RemainingTime  = 0;
            this._firstTimePoint = false;
            this._hasWaited      = true;
        }
        else {
            // Measured from the actual start of the previous time point, so it includes
            // acquisition time.
            this.CurrentTimePointDuration = this.GetTimeSinceStartTime();
            this.RemainingTime = this.GetRemainingTime(timeInterval);

            this._hasWaited = false;
        }

        this._timeInterval = timeInterval;
    }

    /// <summary>
    /// Can be called during a wait: WaitTimePoint rereads _timeInterval on every call. Only exact
    /// equality skips the update.
    /// </summary>
    public void UpdateTimeInterval(double newTimeInterval)
    {
        if (newTimeInterval == this._timeInterval) {
            return;
        }

        this._timeInterval = newTimeInterval;
        this.RemainingTime = this.GetRemainingTime(this._timeInterval);
    }

    public bool WaitTimePoint(bool paused = false)
    {
        if (this._hasWaited) {
            throw new Exception("Time point has already been waited for.");
        }

        if (this._closed) {
            throw new Exception("Last time point was acquired.");
        }

        // Example: with a 5 s interval and 3.2 s passed since the expected start, the remaining
        // time is 1.8 s.
        double currentRemainingTime = this.GetRemainingTime(this._timeInterval);

        // update remaining time in 200ms intervals (this is also used when paused)
        if (paused) {
            // A pause moves the schedule, so the next completed wait re-anchors it. RemainingTime
            // keeps falling and can go negative while paused.
            this._forgetDelay = true;

            Thread.Sleep(200);

            this.RemainingTime = currentRemainingTime - 0.2;

            return false;
        }

        // Example: with 1.0 s left, this sleeps 200 ms, reports 0.8 and returns false so the
        // caller can check for a pause and call again.
        if (currentRemainingTime > 0.3) {
            Thread.Sleep(200);

            this.RemainingTime = currentRemainingTime - 0.2;

            return false;
        }

        if (currentRemainingTime > 0.01) {
            // Example: with 0.25 s left, this sleeps 245 ms. The 5 ms margin lets the spin loop
            // below finish the wait precisely.
            Thread.Sleep((int) Math.Floor(currentRemainingTime * 1000 - 5));
        }

        do {
            currentRemainingTime = this.GetRemainingTime(this._timeInterval);
        } while (currentRemainingTime > 0);

        // sleep is imprecise, so a remaining time only slightly below zero is reported as zero
        if (Math.Abs(currentRemainingTime) < 0.01) {
            this.RemainingTime = 0;
        }

        // Read once, so the expected and actual start share the same timestamp when the schedule
        // is re-anchored.
        long currentTime = Stopwatch.GetTimestamp();

        if (this._forgetDelay) {
            this._currentTimePointExpectedStartTime = currentTime;
            this.RemainingTime                      = 0;
            this._forgetDelay                       = false;
        }
        else {
            // expectedStartTime is based on intended start time, accounting for possible
            // delay caused by paused acquisition
            this._currentTimePointExpectedStartTime += (long)(this._timeInterval * Stopwatch.Frequency);
        }

        this._currentTimePointStartTime = currentTime;

        // Cleared so Close can tell that the time point has started but no duration has been
        // measured yet.
        this.CurrentTimePointDuration = null;

        this._hasWaited = true;

        return true;
    }

    /// <summary>
    /// After this, both ReadyForNextTimePoint and WaitTimePoint throw. The duration is only filled
    /// in if the last started time point has none yet.
    /// </summary>
    public void Close()
    {
        this._closed = true;

        if (this._forgetDelay) {
            this.RemainingTime = 0;
        }

        if (this.CurrentTimePointDuration == null) {
            this.CurrentTimePointDuration = this.GetTimeSinceStartTime();
        }
    }

    private double GetRemainingTime(double timeInterval)
    {
        // Seconds left until the expected start time plus timeInterval. A negative value means the
        // time point is already late.
        return (timeInterval - (Stopwatch.GetTimestamp() - this._currentTimePointExpectedStartTime) / (double) Stopwatch.Frequency);
    }

    private double GetTimeSinceStartTime()
    {
        return (Stopwatch.GetTimestamp() - this._currentTimePointStartTime) / (double) Stopwatch.Frequency;
    }
}
