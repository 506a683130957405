// Stand-in for the managed DCAM binding of the sCMOS cameras that HamamatsuCameraDriver calls, which can't be had
// here. It keeps only the members the driver calls and simulates two cameras in memory (camera IDs "S/N: 100001" and
// "S/N: 100002", 2048 x 2048 sensors): each opened camera keeps its properties, a subarray and a ring of 16-bit frames;
// once capture is started, every transfer-info poll stands for one external trigger and exposes the next frame into
// the ring. Error values, property ids and enum values are this stand-in's own.
#pragma warning disable CS8981 // the binding's class names are lower case, as its caller names them
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MicroscopeCommon.Services.Hardware
{
    /// <summary>
    /// Result of every call; negative values are errors.
    /// </summary>
    public struct DCAMERR
    {
        public const int SUCCESS = 1;
        public const int NOTINITIALIZED = -1;
        public const int INVALIDHANDLE = -2;
        public const int INVALIDPARAM = -3;
        public const int INVALIDVALUE = -4;
        public const int BUSY = -5;
        public const int NOTREADY = -6;
        public const int NOBUFFER = -7;

        public DCAMERR(int value)
        {
            Value = value;
        }

        public int Value { get; }

        public bool failed() => Value < 0;
    }

    public enum DCAMIDSTR
    {
        CAMERAID = 1
    }

    public enum DCAMIDPROP
    {
        READOUTSPEED = 1,
        TRIGGERSOURCE,
        TRIGGERACTIVE,
        TRIGGERPOLARITY,
        SENSORTEMPERATURE,
        SUBARRAYMODE,
        SUBARRAYHPOS,
        SUBARRAYHSIZE,
        SUBARRAYVPOS,
        SUBARRAYVSIZE,
        TIMING_READOUTTIME
    }

    /// <summary>
    /// Values of the enumerated properties.
    /// </summary>
    public static class DCAMPROP
    {
        public enum TRIGGERSOURCE
        {
            INTERNAL = 1,
            EXTERNAL = 2
        }

        public enum TRIGGERACTIVE
        {
            EDGE = 1,
            LEVEL = 2
        }

        public enum TRIGGERPOLARITY
        {
            NEGATIVE = 1,
            POSITIVE = 2
        }

        public enum MODE
        {
            OFF = 1,
            ON = 2
        }
    }

    public enum DCAMCAP_START
    {
        SEQUENCE = 1
    }

    public enum DCAM_PIXELTYPE
    {
        NONE = 0,
        MONO16 = 2
    }

    public struct DCAMAPI_INIT
    {
        public int iDeviceCount;

        public DCAMAPI_INIT(int deviceCount)
        {
            iDeviceCount = deviceCount;
        }
    }

    public struct DCAMDEV_OPEN
    {
        public int index;
        public IntPtr hdcam;

        public DCAMDEV_OPEN(int index)
        {
            this.index = index;
            hdcam = IntPtr.Zero;
        }
    }

    public struct DCAMBUF_FRAME
    {
        public int iFrame;
        public IntPtr buf;
        public int rowbytes;
        public DCAM_PIXELTYPE type;

        public DCAMBUF_FRAME(int frame)
        {
            iFrame = frame;
            buf = IntPtr.Zero;
            rowbytes = 0;
            type = DCAM_PIXELTYPE.NONE;
        }
    }

    public struct DCAMCAP_TRANSFERINFO
    {
        public int nNewestFrameIndex;
        public int nFrameCount;

        public DCAMCAP_TRANSFERINFO(int frameCount)
        {
            nNewestFrameIndex = -1;
            nFrameCount = frameCount;
        }
    }

    /// <summary>
    /// The simulated cameras and their state, shared by the binding's classes.
    /// </summary>
    internal static class DcamSimulation
    {
        public const int SensorWidth = 2048;
        public const int SensorHeight = 2048;
        /// <summary>
        /// Readout time of one sensor line, in seconds.
        /// </summary>
        public const double LineTime = 10e-6;

        public static readonly string[] CameraIds = { "S/N: 100001", "S/N: 100002" };
        public static readonly object Lock = new object();
        public static readonly Dictionary<IntPtr, Camera> Cameras = new Dictionary<IntPtr, Camera>();
        public static bool Initialized;

        public sealed class Camera
        {
            public int Index;
            /// <summary>
            /// SENSORTEMPERATURE stays a fixed -20 here, while a real camera reports its measured
            /// temperature.
            /// </summary>
            public readonly Dictionary<DCAMIDPROP, double> Properties = new Dictionary<DCAMIDPROP, double>
            {
                { DCAMIDPROP.SUBARRAYMODE, (int)DCAMPROP.MODE.OFF },
                { DCAMIDPROP.SUBARRAYHPOS, 0 },
                { DCAMIDPROP.SUBARRAYHSIZE, SensorWidth },
                { DCAMIDPROP.SUBARRAYVPOS, 0 },
                { DCAMIDPROP.SUBARRAYVSIZE, SensorHeight },
                { DCAMIDPROP.SENSORTEMPERATURE, -20.0 }
            };
            public IntPtr Ring;
            public int RingFrames;
            public int Width;
            public int Height;
            public int Left;
            public int Top;
            public bool Capturing;
            public int FrameCount;

            public bool SubarrayOn => (int)Properties[DCAMIDPROP.SUBARRAYMODE] == (int)DCAMPROP.MODE.ON;

            /// <summary>
            /// Exposes the next frame into the ring: a gradient over the sensor that shifts with every frame and
            /// differs per camera.
            /// </summary>
            public void Expose()
            {
                int slot = FrameCount % RingFrames;
                var row = new short[Width];
                for (int y = 0; y < Height; y++)
                {
                    for (int x = 0; x < Width; x++)
                        row[x] = unchecked((short)(1000 * (Index + 1) + 7 * FrameCount + (Left + x) / 4 + (Top + y) / 2));
                    Marshal.Copy(row, 0, Ring + (slot * Height + y) * Width * 2, Width);
                }
                FrameCount++;
            }
        }

        public static DCAMERR Error(int value) => new DCAMERR(value);

        public static DCAMERR WithCamera(IntPtr handle, Func<Camera, int> action)
        {
            lock (Lock)
            {
                if (!Initialized)
                    return Error(DCAMERR.NOTINITIALIZED);
                if (!Cameras.TryGetValue(handle, out var camera))
                    return Error(DCAMERR.INVALIDHANDLE);
                return Error(action(camera));
            }
        }
    }

    public static class dcamapi
    {
        public static DCAMERR init(ref DCAMAPI_INIT param)
        {
            lock (DcamSimulation.Lock)
            {
                DcamSimulation.Initialized = true;
                param.iDeviceCount = DcamSimulation.CameraIds.Length;
                return DcamSimulation.Error(DCAMERR.SUCCESS);
            }
        }

        public static DCAMERR uninit()
        {
            lock (DcamSimulation.Lock)
            {
                foreach (var camera in DcamSimulation.Cameras.Values)
                    Marshal.FreeHGlobal(camera.Ring);
                DcamSimulation.Cameras.Clear();
                DcamSimulation.Initialized = false;
                return DcamSimulation.Error(DCAMERR.SUCCESS);
            }
        }
    }

    public static class dcamdev
    {
        public static DCAMERR open(ref DCAMDEV_OPEN param)
        {
            lock (DcamSimulation.Lock)
            {
                if (!DcamSimulation.Initialized)
                    return DcamSimulation.Error(DCAMERR.NOTINITIALIZED);
                int index = param.index;
                if (index < 0 || index >= DcamSimulation.CameraIds.Length)
                    return DcamSimulation.Error(DCAMERR.INVALIDPARAM);
                foreach (var opened in DcamSimulation.Cameras.Values)
                    if (opened.Index == index)
                        return DcamSimulation.Error(DCAMERR.BUSY);

                // Handles are told apart from device indices, which getstring also takes.
                param.hdcam = (IntPtr)(0x1000 + index);
                DcamSimulation.Cameras[param.hdcam] = new DcamSimulation.Camera { Index = index };
                return DcamSimulation.Error(DCAMERR.SUCCESS);
            }
        }

        public static DCAMERR close(IntPtr handle)
        {
            lock (DcamSimulation.Lock)
            {
                if (!DcamSimulation.Cameras.TryGetValue(handle, out var camera))
                    return DcamSimulation.Error(DCAMERR.INVALIDHANDLE);
                Marshal.FreeHGlobal(camera.Ring);
                DcamSimulation.Cameras.Remove(handle);
                return DcamSimulation.Error(DCAMERR.SUCCESS);
            }
        }

        /// <summary>
        /// Takes a device index or the handle of an opened camera.
        /// </summary>
        public static DCAMERR getstring(IntPtr handleOrIndex, DCAMIDSTR id, ref string value)
        {
            lock (DcamSimulation.Lock)
            {
                if (!DcamSimulation.Initialized)
                    return DcamSimulation.Error(DCAMERR.NOTINITIALIZED);
                int index = DcamSimulation.Cameras.TryGetValue(handleOrIndex, out var camera) ? camera.Index : (int)handleOrIndex;
                if (id != DCAMIDSTR.CAMERAID || index < 0 || index >= DcamSimulation.CameraIds.Length)
                    return DcamSimulation.Error(DCAMERR.INVALIDPARAM);
                value = DcamSimulation.CameraIds[index];
                return DcamSimulation.Error(DCAMERR.SUCCESS);
            }
        }
    }

    public static class dcamprop
    {
        public static DCAMERR setvalue(IntPtr handle, DCAMIDPROP id, double value)
        {
            return DcamSimulation.WithCamera(handle, camera =>
            {
                switch (id)
                {
                    case DCAMIDPROP.SENSORTEMPERATURE:
                    case DCAMIDPROP.TIMING_READOUTTIME:
                        return DCAMERR.INVALIDPARAM;
                    case DCAMIDPROP.SUBARRAYMODE:
                    case DCAMIDPROP.SUBARRAYHPOS:
                    case DCAMIDPROP.SUBARRAYHSIZE:
                    case DCAMIDPROP.SUBARRAYVPOS:
                    case DCAMIDPROP.SUBARRAYVSIZE:
                        // The frame size can't change under an allocated ring.
                        if (camera.Ring != IntPtr.Zero)
                            return DCAMERR.BUSY;
                        // The subarray goes in steps of 4 pixels and stays on the sensor.
                        if (id != DCAMIDPROP.SUBARRAYMODE && ((int)value % 4 != 0 || value < 0 ||
                            value > (id == DCAMIDPROP.SUBARRAYHPOS || id == DCAMIDPROP.SUBARRAYHSIZE ? DcamSimulation.SensorWidth : DcamSimulation.SensorHeight)))
                            return DCAMERR.INVALIDVALUE;
                        if (id == DCAMIDPROP.SUBARRAYMODE && value == (int)DCAMPROP.MODE.ON &&
                            (camera.Properties[DCAMIDPROP.SUBARRAYHPOS] + camera.Properties[DCAMIDPROP.SUBARRAYHSIZE] > DcamSimulation.SensorWidth ||
                             camera.Properties[DCAMIDPROP.SUBARRAYVPOS] + camera.Properties[DCAMIDPROP.SUBARRAYVSIZE] > DcamSimulation.SensorHeight))
                            return DCAMERR.INVALIDVALUE;
                        break;
                }
                camera.Properties[id] = value;
                return DCAMERR.SUCCESS;
            });
        }

        public static DCAMERR getvalue(IntPtr handle, DCAMIDPROP id, ref double value)
        {
            double result = 0;
            var error = DcamSimulation.WithCamera(handle, camera =>
            {
                if (id == DCAMIDPROP.TIMING_READOUTTIME)
                {
                    // The readout time here ignores READOUTSPEED, while on a real camera it
                    // depends on the readout speed.
                    result = (camera.SubarrayOn ? camera.Properties[DCAMIDPROP.SUBARRAYVSIZE] : DcamSimulation.SensorHeight) * DcamSimulation.LineTime;
                    return DCAMERR.SUCCESS;
                }
                return camera.Properties.TryGetValue(id, out result) ? DCAMERR.SUCCESS : DCAMERR.INVALIDPARAM;
            });
            if (!error.failed())
                value = result;
            return error;
        }
    }

    public static class dcambuf
    {
        /// <summary>
        /// Allocates a ring of frames of the current subarray (the whole sensor while subarray mode is off).
        /// </summary>
        public static DCAMERR alloc(IntPtr handle, int frames)
        {
            return DcamSimulation.WithCamera(handle, camera =>
            {
                if (camera.Ring != IntPtr.Zero)
                    return DCAMERR.BUSY;
                if (frames < 1)
                    return DCAMERR.INVALIDPARAM;
                bool on = camera.SubarrayOn;
                camera.Left = on ? (int)camera.Properties[DCAMIDPROP.SUBARRAYHPOS] : 0;
                camera.Top = on ? (int)camera.Properties[DCAMIDPROP.SUBARRAYVPOS] : 0;
                camera.Width = on ? (int)camera.Properties[DCAMIDPROP.SUBARRAYHSIZE] : DcamSimulation.SensorWidth;
                camera.Height = on ? (int)camera.Properties[DCAMIDPROP.SUBARRAYVSIZE] : DcamSimulation.SensorHeight;
                camera.RingFrames = frames;
                camera.Ring = Marshal.AllocHGlobal(frames * camera.Width * camera.Height * 2);
                camera.FrameCount = 0;
                return DCAMERR.SUCCESS;
            });
        }

        public static DCAMERR release(IntPtr handle, int option)
        {
            return DcamSimulation.WithCamera(handle, camera =>
            {
                if (camera.Capturing)
                    return DCAMERR.BUSY;
                Marshal.FreeHGlobal(camera.Ring);
                camera.Ring = IntPtr.Zero;
                return DCAMERR.SUCCESS;
            });
        }

        /// <summary>
        /// Hands out a captured frame of the ring: its address, row length and pixel type.
        /// </summary>
        public static DCAMERR lockframe(IntPtr handle, ref DCAMBUF_FRAME frame)
        {
            var result = frame;
            var error = DcamSimulation.WithCamera(handle, camera =>
            {
                if (camera.Ring == IntPtr.Zero)
                    return DCAMERR.NOBUFFER;
                // Only slots already written are accepted, so iFrame -1 fails here with
                // INVALIDPARAM, while DCAM takes -1 as the newest frame.
                if (result.iFrame < 0 || result.iFrame >= Math.Min(camera.RingFrames, camera.FrameCount))
                    return DCAMERR.INVALIDPARAM;
                result.buf = camera.Ring + result.iFrame * camera.Width * camera.Height * 2;
                result.rowbytes = camera.Width * 2;
                result.type = DCAM_PIXELTYPE.MONO16;
                return DCAMERR.SUCCESS;
            });
            frame = result;
            return error;
        }
    }

    public static class dcamcap
    {
        public static DCAMERR start(IntPtr handle, DCAMCAP_START mode)
        {
            return DcamSimulation.WithCamera(handle, camera =>
            {
                if (camera.Ring == IntPtr.Zero)
                    return DCAMERR.NOBUFFER;
                if (camera.Capturing)
                    return DCAMERR.BUSY;
                camera.Capturing = true;
                camera.FrameCount = 0;
                return DCAMERR.SUCCESS;
            });
        }

        public static DCAMERR stop(IntPtr handle)
        {
            return DcamSimulation.WithCamera(handle, camera =>
            {
                camera.Capturing = false;
                return DCAMERR.SUCCESS;
            });
        }

        /// <summary>
        /// While capturing, each call stands for one trigger: the next frame is exposed before the counts are
        /// reported.
        /// </summary>
        public static DCAMERR transferinfo(IntPtr handle, ref DCAMCAP_TRANSFERINFO info)
        {
            var result = info;
            var error = DcamSimulation.WithCamera(handle, camera =>
            {
                if (!camera.Capturing)
                    return DCAMERR.NOTREADY;
                camera.Expose();
                result.nFrameCount = camera.FrameCount;
                result.nNewestFrameIndex = (camera.FrameCount - 1) % camera.RingFrames;
                return DCAMERR.SUCCESS;
            });
            info = result;
            return error;
        }
    }
}
