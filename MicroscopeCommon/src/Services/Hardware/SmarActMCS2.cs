/*
 * Drives a SmarAct MCS2 three-axis stage through the SmarActCTL API, using a handle opened from a
 * "network:<ip>:<port>" locator. Connect opens the handle, sets closed-loop absolute move mode,
 * the optional reversed referencing start direction and the hold times on axes 0 to 2. If any axis
 * is unreferenced, it then references all axes in the chosen order, closing the handle at the
 * first failing step. Positions, speeds and velocities pass between caller and device scaled by
 * 1000. The hold times and the per-axis speeds are cached so that moves on axis 0 can reapply
 * them. Moves wait for a movement-finished event and retry. Failures come back as strings, and
 * success is null.
 */
using System;
using System.Collections.Generic;
using MicroscopeCommon.Utilities;
using NLog;
using System.IO.Ports;
namespace MicroscopeCommon.Services.Hardware
{
    public class SmarActMCS2 : ISmarActMCS
    {
        private readonly MicroscopeAppServices _services;
        string ipAddress;
        int portNumber;
        /// <summary>
        /// Set by SmarActCTL.Open in Connect and reset to 0 by Disconnect. Every other call passes
        /// it to the API as it stands.
        /// </summary>
        uint dHandle = 0;
        /// <summary>
        /// Stored by Connect so that MovePositionAbosulte can write them to all axes again before a
        /// move on axis 0.
        /// </summary>
        int holdTime0;
        int holdTime1;
        int holdTime2;

        /// <summary>
        /// Last speed per axis given to SetSpeed, in caller units. The index is the axis number, so
        /// only axes 0 to 2 fit. Every entry is 0 until SetSpeed sets it.
        /// </summary>
        int[] speed = new int[3];

        static NLog.Logger log = LogManager.GetCurrentClassLogger();

        #region Public fuctions
        /// <summary>
        /// Only the port range is checked. The IP string is used as given when Connect builds the
        /// locator.
        /// </summary>
        public SmarActMCS2(string ipAddress, int port, MicroscopeAppServices services)
        {
            _services = services;
            if (port < 0 || port > 65535)
            {
                throw new ArgumentException("Port value must be between 0 and 65535.", "port");
            }
            this.ipAddress = ipAddress;
            portNumber = port;
        }

        public string Connect(bool findRef, string warningMessage, bool[] reverseRefDirection, int holdTime0, int holdTime1, int holdTime2, string referenceOrder)
        {
            // The hold times are stored before Open, so they are kept even when a later step
            // fails.
            this.holdTime0 = holdTime0;
            this.holdTime1 = holdTime1;
            this.holdTime2 = holdTime2;

            if (SmarActCTL.Open(ref this.dHandle, "network:" + ipAddress + ":" + portNumber) != SmarActCTL.ERROR_NONE)
            {
                return "Error while connectting to the device.";
            }

            // When a setup step fails, Connect closes the handle through Disconnect and appends
            // that step's own message to the common prefix.
            string error = this.SetMoveMode();
            if(error != null)
            {
                Disconnect();
                return "Error while connectting to the device. " + error;
            }

            // reverseRefDirection needs at least three elements, because SetRefDirection reads
            // indexes 0, 1 and 2.
            error = this.SetRefDirection(reverseRefDirection);
            if (error != null)
            {
                Disconnect();
                return "Error while connectting to the device. " + error;
            }

            error = this.SetHoldTime(holdTime0, holdTime1, holdTime2);
            if (error != null)
            {
                Disconnect();
                return "Error while connectting to the device. " + error;
            }

            if (findRef)
            {
                List<byte> axes;
                // Any value other than exactly "XYZ", including null, gives the order 2, 1, 0.
                if (referenceOrder == "XYZ")
                {
                    axes = new List<byte> { 0, 1, 2 };
                }
                else
                {
                    axes = new List<byte> { 2, 1, 0 };
                }
                // Every axis is queried before any referencing starts. If even one axis is
                // unreferenced, all three are referenced, in the same order.
                bool isReferenced = true;
                foreach(byte axis in axes)
                {
                    bool referenced;
                    error = this.IsReferenced(axis, out referenced);
                    if (error != null)
                    {
                        Disconnect();
                        return "Error while connectting to the device. " + error;
                    }

                    isReferenced &= referenced;
                }

                if (!isReferenced)
                {
                    if (warningMessage != null)
                    {
                        _services.PromptService.ShowWarning(warningMessage);
                    }
                    // Each reference waits up to 30000 ms for its event before the next axis
                    // starts.
                    foreach (byte axis in axes)
                    {
                        error = this.Reference(axis);
                        if (error != null)
                        {
                            Disconnect();
                            return "Error while connectting to the device. " + error;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the channel-state bit field and tests only the referenced bit. If the read fails,
        /// referenced stays false.
        /// </summary>
        public string IsReferenced(byte axis, out bool referenced)
        {
            referenced = false;
            int channelState;
            if (SmarActCTL.GetProperty_i32(dHandle, axis, SmarActCTL.PKEY_CHANNEL_STATE, out channelState) != SmarActCTL.ERROR_NONE)
            {
                return "Error while getting channel state.";
            }

            referenced = (channelState & SmarActCTL.CH_STATE_BIT_IS_REFERENCED) > 0;

            return null;
        }

        public string MovePositionAbosulte(int position, int axis)
        {
            // A move on axis 0 first rewrites move mode, velocity and hold time on all three axes
            // from the cached values. Moves on other axes use whatever is already set.
            if (axis == 0)
            {
                SmarActCTL.SetProperty_i32(dHandle, 0, SmarActCTL.PKEY_MOVE_MODE, SmarActCTL.MOVE_MODE_CL_ABSOLUTE);
                SmarActCTL.SetProperty_i32(dHandle, 1, SmarActCTL.PKEY_MOVE_MODE, SmarActCTL.MOVE_MODE_CL_ABSOLUTE);
                SmarActCTL.SetProperty_i32(dHandle, 2, SmarActCTL.PKEY_MOVE_MODE, SmarActCTL.MOVE_MODE_CL_ABSOLUTE);

                // Speed is scaled by 1000 in long, e.g. 5 becomes 5000 device units. Only values
                // set through SetSpeed are used, so they are 0 before then.
                SmarActCTL.SetProperty_i64(dHandle, 0, SmarActCTL.PKEY_MOVE_VELOCITY, (long)speed[0] * 1000);
                SmarActCTL.SetProperty_i64(dHandle, 1, SmarActCTL.PKEY_MOVE_VELOCITY, (long)speed[1] * 1000);
                SmarActCTL.SetProperty_i64(dHandle, 2, SmarActCTL.PKEY_MOVE_VELOCITY, (long)speed[2] * 1000);

                SmarActCTL.SetProperty_i32(dHandle, 0, SmarActCTL.PKEY_HOLD_TIME, holdTime0);
                SmarActCTL.SetProperty_i32(dHandle, 1, SmarActCTL.PKEY_HOLD_TIME, holdTime1);
                SmarActCTL.SetProperty_i32(dHandle, 2, SmarActCTL.PKEY_HOLD_TIME, holdTime2);


            }

            // Makes up to three attempts. Each one flushes events, starts the move and waits up to
            // 60000 ms. Start errors, wait errors and move errors on attempts 1 and 2 are logged
            // as warnings and retried; on attempt 3 they return an error. A timeout returns at
            // once on any attempt, and success returns null.
            for (int a = 1; a <= 3; a++)
            {
                // Discards queued events so that an older movement-finished event is not taken as
                // the end of this move.
                FlushEvents();

                // Multiplies in long, so a large position such as 3,000,000 becomes 3,000,000,000
                // without int overflow.
                uint error = SmarActCTL.Move(dHandle, (byte)axis, ((long)1000 * position));
                if (error != SmarActCTL.ERROR_NONE && a != 3)
                {
                    log.Warn("Error when starting stage movement (SmarAct MCS2 at " + this.ipAddress + "). " + string.Format("Attempt {0}, error code {1}, axis {2}, position {3}", a, error, axis, position));
                }
                else if (error != SmarActCTL.ERROR_NONE)
                {
                    log.Error("Error when starting stage movement (SmarAct MCS2 at " + this.ipAddress + "). " + string.Format("Attempt {0}, error code {1}, axis {2}, position {3}", a, error, axis, position));
                    return "Error when starting stage movement. Error code: " + error;
                }
                else
                {
                    SmarActError serror;
                    string errorCode;

                    WaitForMoveFinished(60000, out serror, out errorCode);
                    if (serror == SmarActError.WaitingError && a != 3)
                    {
                        log.Warn("Error while waiting for stage movement to complete (SmarAct MCS2 at " + this.ipAddress + "). " + string.Format("Attempt {0}, error code {1}, axis {2}, position {3}", a, errorCode, axis, position));
                    }
                    else if (serror == SmarActError.WaitingError)
                    {
                        log.Error("Error while waiting for stage movement to complete (SmarAct MCS2 at " + this.ipAddress + "). " + string.Format("Attempt {0}, error code {1}, axis {2}, position {3}", a, errorCode, axis, position));
                        return "Error while waiting for movement to complete. Error code: " + errorCode;
                    }
                    else if (serror == SmarActError.MoveError && a != 3)
                    {
                        log.Warn("Error while stage movement (SmarAct MCS2 at " + this.ipAddress + "). " + string.Format("Attempt {0}, error code {1}, axis {2}, position {3}", a, errorCode, axis, position));
                    }
                    else if (serror == SmarActError.MoveError)
                    {
                        log.Error("Error while stage movement (SmarAct MCS2 at " + this.ipAddress + "). " + string.Format("Attempt {0}, error code {1}, axis {2}, position {3}", a, errorCode, axis, position));
                        return "Error while stage movement. Error code: " + errorCode;

                    }
                    else if (serror == SmarActError.TimeOutError)
                    {
                        log.Error("Stage movement did not complete within the specified timeout interval (SmarAct MCS2 at " + this.ipAddress + "). " + string.Format("Attempt {0}, axis {1}, position {2}", a, axis, position));
                        return "Stage movement did not complete within the specified timeout interval.";
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            return null;

        }

        /// <summary>
        /// Angles go through exactly the same path as positions, including the scaling by 1000.
        /// </summary>
        public string MoveAngleAbosulte(int position, int axis)
        {
            return MovePositionAbosulte(position, axis);
        }

        /// <summary>
        /// Caches the speed in caller units for later moves on axis 0 and writes it to the device
        /// scaled by 1000, for example 5 becomes 5000. An axis outside 0 to 2 throws from the array
        /// index.
        /// </summary>
        public string SetSpeed(int speed, int axis)
        {
            this.speed[axis] = speed;
            SmarActCTL.SetProperty_i64(dHandle, (byte)axis, SmarActCTL.PKEY_MOVE_VELOCITY, (long)speed * 1000);
            return null;
        }

        /// <summary>
        /// Divides each device position by 1000 with truncation toward zero, so 12999 gives 12 and
        /// -12999 gives -12. The method returns at the first failed read, leaving that output and
        /// any later ones at 0.
        /// </summary>
        public string GetPosition(out int pos0, out int pos1, out int pos2)
        {

            pos0 = 0;
            pos1 = 0;
            pos2 = 0;

            long position;
            if (SmarActCTL.GetProperty_i64(dHandle, 0, SmarActCTL.PKEY_POSITION, out position) != SmarActCTL.ERROR_NONE)
            {
                return "Error while reading positioner position.";
            }

            pos0 = (int)(position / 1000);

            if (SmarActCTL.GetProperty_i64(dHandle, 1, SmarActCTL.PKEY_POSITION, out position) != SmarActCTL.ERROR_NONE)
            {
                return "Error while reading positioner position.";
            }
            pos1 = (int)(position / 1000);


            if (SmarActCTL.GetProperty_i64(dHandle, 2, SmarActCTL.PKEY_POSITION, out position) != SmarActCTL.ERROR_NONE)
            {
                return "Error while reading positioner position.";
            }
            pos2 = (int)(position / 1000);



            return null;
        }

        /// <summary>
        /// Closes whatever handle is held and resets it to 0, even when Connect never opened one.
        /// </summary>
        public void Disconnect()
        {
            SmarActCTL.Close(this.dHandle);
            this.dHandle = 0;
        }

        #endregion

        #region Private Fucntions


        /// <summary>
        /// Stops at the first axis that fails, so any later axes keep their previous move mode.
        /// </summary>
        private string SetMoveMode()
        {
            //set move mode

            if (SmarActCTL.SetProperty_i32(dHandle, 0, SmarActCTL.PKEY_MOVE_MODE, SmarActCTL.MOVE_MODE_CL_ABSOLUTE) != SmarActCTL.ERROR_NONE)
            {
                return "Move mode for axis 0 could not be set.";
            }
            

            if (SmarActCTL.SetProperty_i32(dHandle, 1, SmarActCTL.PKEY_MOVE_MODE, SmarActCTL.MOVE_MODE_CL_ABSOLUTE) != SmarActCTL.ERROR_NONE)
            {
                return "Move mode for axis 1 could not be set.";
            }
            

            if (SmarActCTL.SetProperty_i32(dHandle, 2, SmarActCTL.PKEY_MOVE_MODE, SmarActCTL.MOVE_MODE_CL_ABSOLUTE) != SmarActCTL.ERROR_NONE)
            {
                return "Move mode for axis 2 could not be set.";
            }

            return null;
        }

        private string SetHoldTime(int holdTime0, int holdTime1, int holdTime2)
        {
            //set hold time

            if (SmarActCTL.SetProperty_i32(dHandle, 0, SmarActCTL.PKEY_HOLD_TIME, holdTime0) != SmarActCTL.ERROR_NONE)
            {
                return "Hold time for axis 0 could not be set.";
            }
            
            if (SmarActCTL.SetProperty_i32(dHandle, 1, SmarActCTL.PKEY_HOLD_TIME, holdTime1) != SmarActCTL.ERROR_NONE)
            {
                return "Hold time for axis 1 could not be set.";
            }
            
            if (SmarActCTL.SetProperty_i32(dHandle, 2, SmarActCTL.PKEY_HOLD_TIME, holdTime2) != SmarActCTL.ERROR_NONE)
            {
                return "Hold time for axis 2 could not be set.";
            }

            return null;
        }

        /// <summary>
        /// Writes the start-direction option only for axes flagged true. Axes flagged false are
        /// left unchanged.
        /// </summary>
        private string SetRefDirection(bool[] reverseRefDirection)
        {
            uint error = SmarActCTL.ERROR_NONE;
            if (reverseRefDirection[0])
            {
                error = SmarActCTL.SetProperty_i32(dHandle, 0, SmarActCTL.PKEY_REFERENCING_OPTIONS, SmarActCTL.SA_CTL_REF_OPT_BIT_START_DIR);
            }
            if(error != SmarActCTL.ERROR_NONE)
            {
                return "Reference direction for axis 0 could not be set.";
            }

            if (reverseRefDirection[1])
            {
                error = SmarActCTL.SetProperty_i32(dHandle, 1, SmarActCTL.PKEY_REFERENCING_OPTIONS, SmarActCTL.SA_CTL_REF_OPT_BIT_START_DIR);
            }
            if (error != SmarActCTL.ERROR_NONE)
            {
                return "Reference direction for axis 1 could not be set.";
            }

            if (reverseRefDirection[2])
            {
                error = SmarActCTL.SetProperty_i32(dHandle, 2, SmarActCTL.PKEY_REFERENCING_OPTIONS, SmarActCTL.SA_CTL_REF_OPT_BIT_START_DIR);
            }
            if (error != SmarActCTL.ERROR_NONE)
            {
                return "Reference direction for axis 2 could not be set.";
            }
            return null;
        }

        /// <summary>
        /// Flushes old events first so that an earlier reference-found event cannot end the wait,
        /// then allows 30000 ms for the new one.
        /// </summary>
        private string Reference(byte axis)
        {
            //start referencing
            FlushEvents();
            if (SmarActCTL.Reference(dHandle, axis) != SmarActCTL.ERROR_NONE)
            {
                return "Reference command failed.";
            }

            return WaitForReferenceFound(30000);
        }

        /// <summary>
        /// Polls with timeout 0 until no event is left. Any result other than success ends the
        /// loop.
        /// </summary>
        private void FlushEvents()
        {
            uint receive = SmarActCTL.ERROR_NONE;
            while (receive == SmarActCTL.ERROR_NONE)
            {
                uint e;
                uint eventType;
                int eventi32;
                long eventi64;
                receive = SmarActCTL.WaitForEvent(dHandle, 0, out e, out eventType, out eventi32, out eventi64);
            }
        }

        /// <summary>
        /// Polls events in 500 ms slices until the deadline. Timeouts and other event types just
        /// continue the loop. A reference-found event ends the wait, with success only when its
        /// 64-bit value equals ERROR_NONE. The deadline is checked only between polls, so the wait
        /// can overrun by up to about 500 ms.
        /// </summary>
        private string WaitForReferenceFound(int timeoutms)
        {
            DateTime now = DateTime.Now;
            while((DateTime.Now - now).TotalMilliseconds < timeoutms)
            {
                uint e;
                uint eventType;
                int eventi32;
                long eventi64;
                uint waiting = SmarActCTL.WaitForEvent(dHandle, 500, out e, out eventType, out eventi32, out eventi64);
                if (waiting != SmarActCTL.ERROR_TIMEOUT)
                {

                    //check if wait result is error
                    if (waiting != SmarActCTL.ERROR_NONE)
                    {
                        return "Error while waiting for reference command aknowledgement. Error code: " + waiting;
                    }
                    //check if event type indicates referencing found
                    if (eventType == SmarActCTL.EVENT_REFERENCE_FOUND && eventi64 == SmarActCTL.ERROR_NONE)
                    {
                        return null;
                    }
                    else if (eventType == SmarActCTL.EVENT_REFERENCE_FOUND && eventi64 != SmarActCTL.ERROR_NONE)
                    {
                        return "Error while performing a reference command. Error code: " + eventi64;
                    }
                }
            }

            return "Error while performing a reference command. Referenced not found within the timeout period.";
        }

        /// <summary>
        /// Uses the same polling scheme as WaitForReferenceFound and has four outcomes. None means
        /// a finished event without error. WaitingError carries the wait result code, and MoveError
        /// carries the event's code. TimeOutError leaves errorCode null.
        /// </summary>
        private void WaitForMoveFinished(int timeoutms, out SmarActError error, out string errorCode)
        {
            DateTime now = DateTime.Now;
            error = SmarActError.None;
            errorCode = null;
            while ((DateTime.Now - now).TotalMilliseconds < timeoutms)
            {
                uint e;
                uint eventType;
                int eventi32;
                long eventi64;
                uint waiting = SmarActCTL.WaitForEvent(dHandle, 500, out e, out eventType, out eventi32, out eventi64);

                //check if wait result is not timeout
                if (waiting != SmarActCTL.ERROR_TIMEOUT)
                {

                    //check if wait result is error
                    if (waiting != SmarActCTL.ERROR_NONE)
                    {
                        error = SmarActError.WaitingError;
                        errorCode = waiting.ToString();
                        return;
                    }
                    //check if event type indicates movement finished
                    if (eventType == SmarActCTL.EVENT_MOVEMENT_FINISHED)
                    {
                        if (eventi64 == SmarActCTL.ERROR_NONE)
                        {
                            return;
                        }
                        else
                        {
                            error = SmarActError.MoveError;
                            errorCode = eventi64.ToString();
                            return;
                        }
                    }
                }
            }

            // Reached only when neither a wait error nor a movement-finished event arrived before
            // the deadline.
            error = SmarActError.TimeOutError;
        }

        #endregion
    }
}
