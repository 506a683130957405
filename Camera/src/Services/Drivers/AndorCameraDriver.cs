using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Camera.Services.Drivers.Models;
using ImageIO.Services.ImageProviders;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Hardware;

namespace Camera.Services.Drivers
{
    /// <summary>
    /// Drives up to two SDK3 cameras, one per view, chosen by their index in the system, as
    /// HamamatsuCameraDriver drives its cameras: exposures are set by the external trigger, each
    /// camera fills a queue of frame buffers, and the frames are copied one by one into an
    /// ImageBuffer.
    /// </summary>
    public class AndorCameraDriver : ICameraDriver
    {
        /// <summary>
        /// Milliseconds to wait for a frame.
        /// </summary>
        private const uint FrameTimeout = 5000;

        /// <summary>
        /// Seconds of unused capture after which Update stops it.
        /// </summary>
        private const double IdleTime = 10.0;

        private AndorCameraDriverSettings _settings;
        private bool _libraryInitialized;
        private readonly SdkCamera _view1Camera = new SdkCamera();
        private readonly SdkCamera _view2Camera = new SdkCamera();

        public bool IsConnected { get; private set; }

        public int AOIOffsetX { get; private set; }

        public int AOIOffsetY { get; private set; }

        public int AOIWidth { get; private set; }

        public int AOIHeight { get; private set; }

        public int SensorWidth => _settings.SensorWidth;

        public int SensorHeight => _settings.SensorHeight;

        public string Initialize(string name, MicroscopeAppServices services)
        {
            var error = services.SettingsManager.LoadDriverSettings(name, out _settings);
            if (error != null)
                return "Configuration file of camera driver is not valid. " + error;
            return null;
        }

        public string Connect()
        {
            try
            {
                if (AndorSDK3.InitialiseLibrary() != AndorSDK3.AT_SUCCESS)
                    return "Cannot initialize camera library.";
                _libraryInitialized = true;

                long deviceCount = 0;
                if (AndorSDK3.GetInt(AndorSDK3.AT_HANDLE_SYSTEM, "DeviceCount", ref deviceCount) != AndorSDK3.AT_SUCCESS)
                    return "Error while counting the cameras.";
                if (deviceCount < 1)
                    return "No camera found in the system.";

                var error = Open(_view1Camera, _settings.View1Camera1, deviceCount, _settings.View1Camera1FlipVertically)
                            ?? Open(_view2Camera, _settings.View2Camera1, deviceCount, _settings.View2Camera1FlipVertically);
                if (error != null)
                    return error;

                error = SetAOI(SensorWidth, SensorHeight, 0, 0);
                if (error != null)
                    return error;

                IsConnected = true;
                return null;
            }
            finally
            {
                // A failed connect closes whatever was opened.
                if (!IsConnected)
                    Disconnect();
            }
        }

        /// <summary>
        /// Opens the camera of a view, if it has one, for level-triggered exposures of 16-bit pixels.
        /// </summary>
        private static string Open(SdkCamera camera, int? index, long deviceCount, bool flipVertically)
        {
            if (index == null)
                return null;
            if (index < 0 || index >= deviceCount)
                return "Did not find camera with index " + index + ".";
            if (AndorSDK3.Open(index.Value, ref camera.Handle) != AndorSDK3.AT_SUCCESS)
                return "Error while connecting to the camera with index " + index + ".";
            camera.Connected = true;
            camera.FlipVertically = flipVertically;

            // Each frame is exposed while the external trigger input is high.
            if (AndorSDK3.SetEnumeratedString(camera.Handle, "TriggerMode", "External Exposure") != AndorSDK3.AT_SUCCESS)
                return "Error while setting camera trigger mode.";
            if (AndorSDK3.SetEnumeratedString(camera.Handle, "CycleMode", "Continuous") != AndorSDK3.AT_SUCCESS)
                return "Error while setting camera cycle mode.";
            if (AndorSDK3.SetEnumeratedString(camera.Handle, "PixelEncoding", "Mono16") != AndorSDK3.AT_SUCCESS)
                return "Error while setting camera pixel encoding.";
            return null;
        }

        public string Disconnect()
        {
            foreach (var camera in new[] { _view1Camera, _view2Camera }.Where(c => c.Connected))
            {
                if (camera.Started)
                    Stop(camera);
                camera.FreeBuffers();
                AndorSDK3.Close(camera.Handle);
                camera.Connected = false;
            }
            AOIOffsetX = 0;
            AOIOffsetY = 0;
            AOIWidth = 0;
            AOIHeight = 0;
            if (_libraryInitialized)
            {
                AndorSDK3.FinaliseLibrary();
                _libraryInitialized = false;
            }
            IsConnected = false;
            return null;
        }

        public string Ping()
        {
            if (_view1Camera.Connected || _view2Camera.Connected)
                return null;
            return "The camera is not connected.";
        }

        /// <summary>
        /// Stops a camera's capture that has not been used for 10 s; if that fails, everything is
        /// disconnected.
        /// </summary>
        public string Update()
        {
            if (!_view1Camera.Connected && !_view2Camera.Connected)
                return "The camera device is not connected.";

            foreach (var camera in new[] { _view1Camera, _view2Camera })
            {
                if (camera.Started && (DateTime.UtcNow - camera.AcquireTime).TotalSeconds > IdleTime && Stop(camera) != null)
                {
                    Disconnect();
                    return "Error while stopping camera.";
                }
            }
            return null;
        }

        public string ReadSensorTemperature(out double t)
        {
            t = 0;
            var camera = _view1Camera.Connected ? _view1Camera : _view2Camera;
            double temperature = 0;
            if (AndorSDK3.GetFloat(camera.Handle, "SensorTemperature", ref temperature) != AndorSDK3.AT_SUCCESS)
                return "Error while reading the sensor temperature.";
            t = temperature;
            return null;
        }

        /// <summary>
        /// Places both views' areas of interest as HamamatsuCameraDriver does: centred on the sensor,
        /// the offset split between the two views, the top edge mirrored for a flipped camera.
        /// </summary>
        public string SetAOI(int width, int height, int offsetX, int offsetY)
        {
            var error = AcquisitionSequence.FitAOI(ref width, ref height, offsetX, offsetY, SensorWidth, SensorHeight);
            if (error != null)
                return error;

            // view2 - view1 equals the offset; an odd offset's extra pixel goes to the view that moves
            // right (or down).
            int view1Left = (SensorWidth - width) / 2 - offsetX / 2 - (offsetX < 0 ? offsetX % 2 : 0);
            int view2Left = (SensorWidth - width) / 2 + offsetX / 2 + (offsetX >= 0 ? offsetX % 2 : 0);
            int view1Top = (SensorHeight - height) / 2 - offsetY / 2 - (offsetY < 0 ? offsetY % 2 : 0);
            int view2Top = (SensorHeight - height) / 2 + offsetY / 2 + (offsetY >= 0 ? offsetY % 2 : 0);
            if (_settings.View1Camera1FlipVertically)
                view1Top = SensorHeight - view1Top - height;
            if (_settings.View2Camera1FlipVertically)
                view2Top = SensorHeight - view2Top - height;

            foreach (var camera in new[] { _view1Camera, _view2Camera }.Where(c => c.Started))
            {
                if (Stop(camera) != null)
                    return "Error while stopping camera before setting AOI.";
            }

            error = _view1Camera.Connected ? SetAOICamera(_view1Camera, view1Left, view1Top, width, height) : null;
            if (error == null && _view2Camera.Connected)
                error = SetAOICamera(_view2Camera, view2Left, view2Top, width, height);
            if (error != null)
                return error;

            AOIOffsetX = offsetX;
            AOIOffsetY = offsetY;
            AOIWidth = width;
            AOIHeight = height;
            return null;
        }

        /// <summary>
        /// Sets a camera's area of interest (left and top counted from 1 by the SDK) and allocates the
        /// frame buffers of its new size.
        /// </summary>
        private string SetAOICamera(SdkCamera camera, int left, int top, int width, int height)
        {
            camera.FreeBuffers();

            // The corner goes to the sensor's first pixel first, so that any width and height fit.
            if (AndorSDK3.SetInt(camera.Handle, "AOILeft", 1) != AndorSDK3.AT_SUCCESS ||
                AndorSDK3.SetInt(camera.Handle, "AOITop", 1) != AndorSDK3.AT_SUCCESS)
                return "Error when resetting camera AOI corner.";
            if (AndorSDK3.SetInt(camera.Handle, "AOIWidth", width) != AndorSDK3.AT_SUCCESS)
                return "Error when setting camera AOI width.";
            if (AndorSDK3.SetInt(camera.Handle, "AOIHeight", height) != AndorSDK3.AT_SUCCESS)
                return "Error when setting camera AOI height.";
            if (AndorSDK3.SetInt(camera.Handle, "AOILeft", left + 1) != AndorSDK3.AT_SUCCESS)
                return "Error when setting camera AOI left.";
            if (AndorSDK3.SetInt(camera.Handle, "AOITop", top + 1) != AndorSDK3.AT_SUCCESS)
                return "Error when setting camera AOI top.";

            long stride = 0;
            long imageSizeBytes = 0;
            if (AndorSDK3.GetInt(camera.Handle, "AOIStride", ref stride) != AndorSDK3.AT_SUCCESS ||
                AndorSDK3.GetInt(camera.Handle, "ImageSizeBytes", ref imageSizeBytes) != AndorSDK3.AT_SUCCESS)
                return "Error while reading the camera image size.";
            camera.Stride = (int)stride;
            camera.ImageSizeBytes = (int)imageSizeBytes;
            camera.Buffers = Enumerable.Range(0, _settings.BufferLength).Select(_ => Marshal.AllocHGlobal(camera.ImageSizeBytes)).ToArray();
            return null;
        }

        /// <summary>
        /// Starts capture on the cameras used, unless already running; the idle time restarts on every
        /// call.
        /// </summary>
        public string AcquireInitialize(bool camera1, bool camera2)
        {
            var error = camera1 ? Start(_view1Camera) : null;
            if (error == null && camera2)
                error = Start(_view2Camera);
            return error;
        }

        private static string Start(SdkCamera camera)
        {
            if (!camera.Started)
            {
                AndorSDK3.Flush(camera.Handle);
                foreach (var buffer in camera.Buffers)
                {
                    if (AndorSDK3.QueueBuffer(camera.Handle, buffer, camera.ImageSizeBytes) != AndorSDK3.AT_SUCCESS)
                        return "Error while queuing camera buffers.";
                }
                if (AndorSDK3.Command(camera.Handle, "AcquisitionStart") != AndorSDK3.AT_SUCCESS)
                    return "Error while starting acquisition.";
                camera.Started = true;
            }
            camera.AcquireTime = DateTime.UtcNow;
            return null;
        }

        /// <summary>
        /// Stops capture and takes the queued buffers back.
        /// </summary>
        private static string Stop(SdkCamera camera)
        {
            var result = AndorSDK3.Command(camera.Handle, "AcquisitionStop");
            AndorSDK3.Flush(camera.Handle);
            camera.Started = false;
            return result == AndorSDK3.AT_SUCCESS ? null : "Error while stopping camera.";
        }

        public string Acquire(int frames, ReadOnlyCollection<ReadOnlyCollection<int>> channelSequence, ImageBuffer buffer,
            bool view1, bool view2, ReadOnlyCollection<ReadOnlyCollection<int>> cameraSequence,
            CancellationToken cancellationToken)
        {
            var error = AcquisitionSequence.Check(channelSequence, cameraSequence, view1, view2);
            if (error != null)
                return error;

            error = AcquisitionSequence.Run(frames, channelSequence, cameraSequence, view1, view2, (cameraIndex, channel, viewSlot, frame) =>
            {
                var camera = cameraIndex == 0 ? _view1Camera : _view2Camera;
                if (!camera.Started)
                    return "Camera " + (cameraIndex + 1) + " not initialized to correct state!";

                var data = IntPtr.Zero;
                int size = 0;
                var result = AndorSDK3.WaitBuffer(camera.Handle, ref data, ref size, FrameTimeout);
                if (result == AndorSDK3.AT_ERR_TIMEDOUT)
                    return "No image received from the camera within the timeout.";
                if (result != AndorSDK3.AT_SUCCESS)
                    return "Error while retrieving image from buffer.";

                buffer.WriteImage(channel, viewSlot, data, camera.Stride, camera.FlipVertically);
                camera.AcquireTime = DateTime.UtcNow;

                // The buffer goes back to the camera for a later frame.
                if (AndorSDK3.QueueBuffer(camera.Handle, data, camera.ImageSizeBytes) != AndorSDK3.AT_SUCCESS)
                    return "Error while queuing camera buffers.";
                return null;
            }, cancellationToken);

            // After a failed frame or a cancellation, capture is stopped and the next AcquireInitialize
            // starts it afresh; after a normal run the cameras keep running.
            if (error != null)
            {
                foreach (var camera in new[] { _view1Camera, _view2Camera }.Where(c => c.Started))
                    Stop(camera);
            }
            return error;
        }

        /// <summary>
        /// An opened camera: its handle, capture state and frame buffers.
        /// </summary>
        private sealed class SdkCamera
        {
            public int Handle;
            public bool Connected;
            public bool Started;
            public bool FlipVertically;
            public int Stride;
            public int ImageSizeBytes;
            public IntPtr[] Buffers = new IntPtr[0];
            public DateTime AcquireTime = DateTime.UtcNow;

            public void FreeBuffers()
            {
                foreach (var buffer in Buffers)
                    Marshal.FreeHGlobal(buffer);
                Buffers = new IntPtr[0];
            }
        }
    }
}
