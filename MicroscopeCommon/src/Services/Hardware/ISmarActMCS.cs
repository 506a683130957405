/*
 * Defines a contract for connecting with optional per-axis referencing, moving an axis to a
 * position or angle, setting axis speed, and reading three axis values; five of its six members
 * return a String.
 */
using System;

namespace MicroscopeCommon.Services.Hardware
{
    public interface ISmarActMCS
    {
        String MovePositionAbosulte(int position, int axis);
        String MoveAngleAbosulte(int position, int axis);
        String SetSpeed(int speed, int axis);
        String GetPosition(out int a0, out int a1, out int a2);
        String Connect(bool findRef, string warningMessage, bool[] reverseRefDirection, int holdTime0, int holdTime1, int holdTime2, string referenceOrder);
        void Disconnect();
    }

    public enum SmarActError
    {
        None,
        TimeOutError,
        WaitingError,
        MoveError
    }
}
