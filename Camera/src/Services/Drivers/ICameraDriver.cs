/*
 * Sets out what a camera driver offers beyond IDeviceDriver: preparing and running acquisitions
 * for up to two cameras into an ImageBuffer, setting the AOI, reading the sensor temperature, and
 * exposing the current AOI and sensor dimensions.
 */
using ImageIO.Services.ImageProviders;
using MicroscopeCommon.Services.Drivers;
using System.Collections.ObjectModel;
using System.Threading;

namespace Camera.Services.Drivers
{
    public interface ICameraDriver : IDeviceDriver
    {
        string AcquireInitialize(bool camera1, bool camera2);
        string Acquire(int frames, ReadOnlyCollection<ReadOnlyCollection<int>> channelSequence, ImageBuffer buffer,
            bool view1, bool view2, ReadOnlyCollection<ReadOnlyCollection<int>> cameraSequence,
            CancellationToken cancellationToken);

        string SetAOI(int width, int height, int offsetX, int offsetY);

        /// <summary>
        /// The reading comes back through t, so the return value stays a string like the other
        /// operations.
        /// </summary>
        string ReadSensorTemperature(out double t);

        int AOIOffsetX { get; }
        int AOIOffsetY { get; }
        int AOIWidth { get; }
        int AOIHeight { get; }

        int SensorWidth { get; }
        int SensorHeight { get; }
    }
}
