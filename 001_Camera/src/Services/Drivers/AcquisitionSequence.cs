using System;
using System.Collections.ObjectModel;
using System.Threading;

namespace Camera.Services.Drivers
{
    /// <summary>
    /// The order in which a camera driver takes the frames of an acquisition, as HamamatsuCameraDriver
    /// takes them: per element of the channel sequence, every frame of each of its channels in turn;
    /// view 1 takes the frame from the element's camera (0: view 1's camera, 1: view 2's camera) into
    /// view slot 0, view 2 from its own camera into slot 1 (slot 0 without view 1).
    /// </summary>
    internal static class AcquisitionSequence
    {
        /// <summary>
        /// Checks that the camera sequence matches the channel sequence, that the channels count up
        /// from 0 and that two cameras are used with view 1 only. Returns null or the error.
        /// </summary>
        public static string Check(ReadOnlyCollection<ReadOnlyCollection<int>> channelSequence,
                                   ReadOnlyCollection<ReadOnlyCollection<int>> cameraSequence,
                                   bool view1, bool view2, out bool camera1Used, out bool camera2Used)
        {
            camera1Used = false;
            camera2Used = false;
            if (cameraSequence.Count != channelSequence.Count)
                return "First dimension of channelSequence not equal to cameraSequence!";

            int nextChannel = 0;
            for (int i = 0; i < channelSequence.Count; i++)
            {
                if (cameraSequence[i].Count != channelSequence[i].Count)
                    return "Size of channelSequence element not equal to cameraSequence element!";
                foreach (var camera in cameraSequence[i])
                {
                    if (camera != 0 && camera != 1)
                        return "Invalid camera index in cameraSequence!";
                    camera1Used |= camera == 0;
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
