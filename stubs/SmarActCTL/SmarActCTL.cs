// Stand-in for the SmarActCTL binding of the MCS2 positioning controller, which can't be had here. It keeps the
// members SmarActMCS2 calls and simulates a controller per locator in memory: three channels whose moves and
// referencing finish at once and report their events. A controller outlives its handles, so reopening its locator
// finds the channels as they were. The values of the constants are this stand-in's own.
using System.Collections.Generic;
using System.Threading;

namespace MicroscopeCommon.Services.Hardware
{
    public static class SmarActCTL
    {
        public const uint ERROR_NONE = 0;
        public const uint ERROR_TIMEOUT = 1;
        public const uint ERROR_INVALID_HANDLE = 2;
        public const uint PKEY_CHANNEL_STATE = 1;
        public const uint PKEY_MOVE_MODE = 2;
        public const uint PKEY_MOVE_VELOCITY = 3;
        public const uint PKEY_HOLD_TIME = 4;
        public const uint PKEY_POSITION = 5;
        public const uint PKEY_REFERENCING_OPTIONS = 6;
        public const int CH_STATE_BIT_IS_REFERENCED = 0x80;
        public const int MOVE_MODE_CL_ABSOLUTE = 0;
        public const int SA_CTL_REF_OPT_BIT_START_DIR = 0x1;
        public const uint EVENT_MOVEMENT_FINISHED = 1;
        public const uint EVENT_REFERENCE_FOUND = 2;

        private class Controller
        {
            public readonly Dictionary<(byte, uint), long> Properties = new Dictionary<(byte, uint), long>();
            public readonly Queue<(uint Type, long Value)> Events = new Queue<(uint, long)>();
        }

        private static readonly Dictionary<uint, Controller> Controllers = new Dictionary<uint, Controller>();
        private static readonly Dictionary<string, Controller> ControllersByLocator = new Dictionary<string, Controller>();
        private static uint _nextHandle;

        /// <summary>
        /// Any locator opens here, a new simulated controller being made on its first use, whereas
        /// the real library gives an error when no device answers at the locator.
        /// </summary>
        public static uint Open(ref uint handle, string locator)
        {
            lock (Controllers)
            {
                if (!ControllersByLocator.TryGetValue(locator, out var controller))
                {
                    controller = new Controller();
                    ControllersByLocator[locator] = controller;
                }

                handle = ++_nextHandle;
                Controllers[handle] = controller;
                return ERROR_NONE;
            }
        }

        public static uint Close(uint handle)
        {
            lock (Controllers)
                return Controllers.Remove(handle) ? ERROR_NONE : ERROR_INVALID_HANDLE;
        }

        public static uint SetProperty_i32(uint handle, byte channel, uint key, int value) =>
            SetProperty_i64(handle, channel, key, value);

        public static uint SetProperty_i64(uint handle, byte channel, uint key, long value)
        {
            lock (Controllers)
            {
                if (!Controllers.TryGetValue(handle, out var controller))
                    return ERROR_INVALID_HANDLE;
                controller.Properties[(channel, key)] = value;
                return ERROR_NONE;
            }
        }

        public static uint GetProperty_i32(uint handle, byte channel, uint key, out int value)
        {
            var error = GetProperty_i64(handle, channel, key, out var longValue);
            value = (int)longValue;
            return error;
        }

        public static uint GetProperty_i64(uint handle, byte channel, uint key, out long value)
        {
            lock (Controllers)
            {
                value = 0;
                if (!Controllers.TryGetValue(handle, out var controller))
                    return ERROR_INVALID_HANDLE;
                controller.Properties.TryGetValue((channel, key), out value);
                return ERROR_NONE;
            }
        }

        /// <summary>
        /// The target is stored as the position and MOVEMENT_FINISHED is queued with no error at
        /// once, whereas a real channel gets there over time; the move mode, velocity and hold time
        /// stored by SetProperty play no part here.
        /// </summary>
        public static uint Move(uint handle, byte channel, long position)
        {
            lock (Controllers)
            {
                if (!Controllers.TryGetValue(handle, out var controller))
                    return ERROR_INVALID_HANDLE;
                controller.Properties[(channel, PKEY_POSITION)] = position;
                controller.Events.Enqueue((EVENT_MOVEMENT_FINISHED, ERROR_NONE));
                Monitor.PulseAll(Controllers);
                return ERROR_NONE;
            }
        }

        public static uint Reference(uint handle, byte channel)
        {
            lock (Controllers)
            {
                if (!Controllers.TryGetValue(handle, out var controller))
                    return ERROR_INVALID_HANDLE;
                controller.Properties.TryGetValue((channel, PKEY_CHANNEL_STATE), out var state);
                controller.Properties[(channel, PKEY_CHANNEL_STATE)] = state | CH_STATE_BIT_IS_REFERENCED;
                controller.Properties[(channel, PKEY_POSITION)] = 0;
                controller.Events.Enqueue((EVENT_REFERENCE_FOUND, ERROR_NONE));
                Monitor.PulseAll(Controllers);
                return ERROR_NONE;
            }
        }

        public static uint WaitForEvent(uint handle, uint timeoutMs, out uint eventId, out uint eventType,
                                        out int eventI32, out long eventI64)
        {
            eventId = eventType = 0;
            eventI32 = 0;
            eventI64 = 0;
            lock (Controllers)
            {
                if (!Controllers.TryGetValue(handle, out var controller))
                    return ERROR_INVALID_HANDLE;
                if (controller.Events.Count == 0 && !Monitor.Wait(Controllers, (int)timeoutMs))
                    return ERROR_TIMEOUT;
                if (controller.Events.Count == 0)
                    return ERROR_TIMEOUT;
                (eventType, eventI64) = controller.Events.Dequeue();
                eventI32 = (int)eventI64;
                return ERROR_NONE;
            }
        }
    }
}
