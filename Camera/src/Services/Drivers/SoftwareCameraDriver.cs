using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Threading;
using Camera.Services.Drivers.Models;
using ImageIO.Services.ImageProviders;
using MicroscopeCommon.Services;

namespace Camera.Services.Drivers
{
    /// <summary>
    /// The simulated camera: one camera per view, with the area of interest of HamamatsuCameraDriver,
    /// that exposes a frame of the current area of interest whenever the acquisition takes one, so
    /// the whole acquisition chain runs without hardware.
    /// </summary>
    public class SoftwareCameraDriver : ICameraDriver
    {
        /// <summary>
        /// The simulated sensor is not cooled: it stays at room temperature.
        /// </summary>
        private const double RoomTemperature = 20.0;

        private SoftwareCameraDriverSettings _settings;
        private bool _camera1Started;
        private bool _camera2Started;

        public bool IsConnected { get; private set; }

        public int AOIOffsetX { get; private set; }

        public int AOIOffsetY { get; private set; }

        public int AOIWidth { get; private set; }

        public int AOIHeight { get; private set; }

        public int SensorWidth => _settings.SensorWidth;

        public int SensorHeight => _settings.SensorHeight;

        /// <summary>
        /// The pixel at (x, y) of a simulated frame: a diagonal gradient whose level tells the channel,
        /// the view slot and the frame of the series, e.g. channel 1, view slot 0 and frame 2 give
        /// 2020 + (x + y) % 10.
        /// </summary>
        public static ushort Pixel(int channel, int viewSlot, int frame, int x, int y)
            => unchecked((ushort)(1000 * (channel + 1) + 100 * viewSlot + 10 * frame + (x + y) % 10));

        public string Initialize(string name, MicroscopeAppServices services)
        {
            var error = services.SettingsManager.LoadDriverSettings(name, out _settings);
            if (error != null)
                return "Configuration file of software camera driver is not valid. " + error;
            return null;
        }

        public string Connect()
        {
            IsConnected = true;
            return SetAOI(SensorWidth, SensorHeight, 0, 0);
        }

        public string Disconnect()
        {
            IsConnected = false;
            _camera1Started = false;
            _camera2Started = false;
            AOIOffsetX = 0;
            AOIOffsetY = 0;
            AOIWidth = 0;
            AOIHeight = 0;
            return null;
        }

        public string Ping()
        {
            return IsConnected ? null : "The camera is not connected.";
        }

        public string Update()
        {
            return IsConnected ? null : "The camera device is not connected.";
        }

        public string ReadSensorTemperature(out double t)
        {
            t = RoomTemperature;
            return null;
        }

        /// <summary>
        /// Fits the area of interest to the sensor; the simulated sensor needs no alignment.
        /// </summary>
        public string SetAOI(int width, int height, int offsetX, int offsetY)
        {
            var error = AcquisitionSequence.FitAOI(ref width, ref height, offsetX, offsetY, SensorWidth, SensorHeight);
            if (error != null)
                return error;

            AOIOffsetX = offsetX;
            AOIOffsetY = offsetY;
            AOIWidth = width;
            AOIHeight = height;
            return null;
        }

        public string AcquireInitialize(bool camera1, bool camera2)
        {
            if (!IsConnected)
                return "The camera is not connected.";
            _camera1Started |= camera1;
            _camera2Started |= camera2;
            return null;
        }

        public string Acquire(int frames, ReadOnlyCollection<ReadOnlyCollection<int>> channelSequence, ImageBuffer buffer,
            bool view1, bool view2, ReadOnlyCollection<ReadOnlyCollection<int>> cameraSequence,
            CancellationToken cancellationToken)
        {
            var error = AcquisitionSequence.Check(channelSequence, cameraSequence, view1, view2);
            if (error != null)
                return error;

            var image = new ushort[AOIWidth * AOIHeight];
            var handle = GCHandle.Alloc(image, GCHandleType.Pinned);
            try
            {
                return AcquisitionSequence.Run(frames, channelSequence, cameraSequence, view1, view2, (camera, channel, viewSlot, frame) =>
                {
                    if (!(camera == 0 ? _camera1Started : _camera2Started))
                        return "Camera " + (camera + 1) + " not initialized to correct state!";
                    for (int y = 0; y < AOIHeight; y++)
                        for (int x = 0; x < AOIWidth; x++)
                            image[y * AOIWidth + x] = Pixel(channel, viewSlot, frame, x, y);
                    buffer.WriteImage(channel, viewSlot, handle.AddrOfPinnedObject(), AOIWidth * 2);
                    return null;
                }, cancellationToken);
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
