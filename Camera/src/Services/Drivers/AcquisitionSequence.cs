using System;
using System.Collections.ObjectModel;
using System.Threading;

namespace Camera.Services.Drivers
{
    /// <summary>
    /// The rules that the camera drivers follow as HamamatsuCameraDriver does: how the area of
    /// interest fits the sensor, and the order in which they take the frames of an acquisition: per
    /// element of the channel sequence, every frame of each of its channels in turn; view 1 takes the
    /// frame from the element's camera (0: view 1's camera, 1: view 2's camera) into view slot 0,
    /// view 2 from its own camera into slot 1 (slot 0 without view 1).
    /// </summary>
    internal static class AcquisitionSequence
    {
        /// <summary>
        /// Shrinks the area of interest to fit the sensor beside its offsets. Returns null or the error
        /// when less than 10 pixels would be left.
        /// </summary>
        public static string FitAOI(ref int width, ref int height, int offsetX, int offsetY, int sensorWidth, int sensorHeight)
        {
            width = Math.Min(width, sensorWidth - Math.Abs(offsetX));
            height = Math.Min(height, sensorHeight - Math.Abs(offsetY));
            return width < 10 || height < 10 ? "Offsets result in image less than 10px." : null;
        }

        /// <summary>
        /// Checks that the camera sequence matches the channel sequence, that the channels count up
        /// from 0 and that two cameras are used with view 1 only. Returns null or the error.
        /// </summary>
        public static string Check(ReadOnlyCollection<ReadOnlyCollection<int>> channelSequence,
                                   ReadOnlyCollection<ReadOnlyCollection<int>> cameraSequence, bool view1, bool view2)
        {
            if (cameraSequence.Count != channelSequence.Count)
                return "First dimension of channelSequence not equal to cameraSequence!";

            bool camera2Used = false;
            int nextChannel = 0;
            for (int i = 0; i < channelSequence.Count; i++)
            {
                if (cameraSequence[i].Count != channelSequence[i].Count)
                    return "Size of channelSequence element not equal to cameraSequence element!";
                foreach (var camera in cameraSequence[i])
                {
                    if (camera != 0 && camera != 1)
                        return "Invalid camera index in cameraSequence!";
                    camera2Used |= camera == 1;
                }
                foreach (var channel in channelSequence[i])
                {
                    if (channel != nextChannel)
                        return "Format of channelSequence is not valid!";
                    nextChannel++;
                }
            }

            if (camera2Used && !view1)
                return "Two cameras must use view 1";
            if (camera2Used && view2)
                return "Two cameras cannot use view 2";
            return null;
        }

        /// <summary>
        /// Calls takeFrame(camera, channel, viewSlot, frame) for every frame in order, camera 0 being
        /// view 1's camera and 1 view 2's. Stops at the first error or at cancellation.
        /// </summary>
        public static string Run(int frames, ReadOnlyCollection<ReadOnlyCollection<int>> channelSequence,
                                 ReadOnlyCollection<ReadOnlyCollection<int>> cameraSequence, bool view1, bool view2,
                                 Func<int, int, int, int, string> takeFrame, CancellationToken cancellationToken)
        {
            for (int i = 0; i < channelSequence.Count; i++)
            {
                for (int frame = 0; frame < frames; frame++)
                {
                    for (int j = 0; j < channelSequence[i].Count; j++)
                    {
                        int channel = channelSequence[i][j];
                        string error = null;
                        if (view1 && !cancellationToken.IsCancellationRequested)
                            error = takeFrame(cameraSequence[i][j], channel, 0, frame);
                        if (error == null && view2 && !cancellationToken.IsCancellationRequested)
                            error = takeFrame(1, channel, view1 ? 1 : 0, frame);
                        if (error != null)
                            return error;
                        if (cancellationToken.IsCancellationRequested)
                            return "Acquisition cancelled.";
                    }
                }
            }
            return null;
        }
    }
}
