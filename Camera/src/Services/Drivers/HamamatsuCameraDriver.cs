/*
 * Drives up to two cameras, one per view, through the DCAM library. Initialize loads the settings.
 * Connect then initializes the library and opens each camera whose configured serial appears in a
 * device ID string. It sets each one to external level triggering, allocates its frame buffer, and
 * applies a full-sensor AOI. SetAOI turns one requested size and view-to-view offset into two
 * 4-pixel-aligned sub-arrays and records where the wanted image starts inside each.
 * AcquireInitialize starts sequence capture, Acquire pulls frames from each camera's ring buffer
 * into an ImageBuffer via GetCameraImage, and Update stops cameras idle for over 10 seconds.
 */
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Hardware;
using ImageIO.Services.ImageProviders;
using System;
using System.Collections.ObjectModel;
using System.Threading;
using Camera.Services.Drivers.Models;

namespace Camera.Services.Drivers
{
    /// <summary>
    /// Keeps per-view flags, handles and ring-buffer counters in parallel fields, so every
    /// operation repeats the same steps once for the view 1 camera and once for the view 2 camera.
    /// </summary>
    public class HamamatsuCameraDriver : ICameraDriver, IDisposable
    {
        /// <summary>
        /// Loaded by Initialize. It supplies the serials, sensor size, flip flags and BufferLength,
        /// so Initialize must run before Connect.
        /// </summary>
        private HamamatsuCameraDriverSettings settings;

        /// <summary>
        /// Set right after dcamapi.init succeeds, so Disconnect and Dispose call uninit only when
        /// init actually happened, even if Connect fails later.
        /// </summary>
        private bool libraryInitialized;

        /// <summary>
        /// Connected means the device was opened and owns a buffer. Started means sequence capture
        /// is running; Update, SetAOI and Acquire clear it whenever they stop capture.
        /// </summary>
        private bool view1camera1Connected;
        private bool view1camera1Started;
        private IntPtr view1camera1Handle;

        private bool view2camera1Connected;
        private bool view2camera1Started;
        private IntPtr view2camera1Handle;

        /// <summary>
        /// Ring-buffer bookkeeping for GetCameraImage. FrameCount is the number of frames captured
        /// since start, NewestFrame is the ring slot of the last one, and TransferredCount is how
        /// many have been handed out. AcquireInitialize resets all three to 0 when capture starts.
        /// </summary>
        private int view1camera1NewestFrame;
        private int view1camera1FrameCount;
        private int view1camera1TransferredCount;
        private int view2camera1NewestFrame;
        private int view2camera1FrameCount;
        private int view2camera1TransferredCount;

        /// <summary>
        /// Distance from the 4-aligned sub-array corner to the corner of the wanted image.
        /// WriteImage uses it to skip the padding columns and rows that alignment added.
        /// </summary>
        private int view1OffsetLeft;
        private int view1OffsetTop;
        private int view2OffsetLeft;
        private int view2OffsetTop;

        /// <summary>
        /// Time of the last AcquireInitialize or Acquire for each camera. Update stops capture once
        /// this is more than 10 seconds old.
        /// </summary>
        DateTime view1camera1AcquireTime = DateTime.UtcNow;
        DateTime view2camera1AcquireTime = DateTime.UtcNow;

        public bool IsConnected { get; private set; }

        /// <summary>
        /// The AOI as last requested through SetAOI, after width and height are clamped to fit the
        /// offsets; Disconnect resets these values to 0.
        /// </summary>
        public int AOIOffsetX { get; private set; }

        public int AOIOffsetY { get; private set; }

        public int AOIWidth { get; private set; }

        public int AOIHeight { get; private set; }

        /// <summary>
        /// Sensor dimensions come from the settings file rather than the camera, so they are shared
        /// by both views.
        /// </summary>
        public int SensorWidth { get => settings.SensorWidth; }

        public int SensorHeight { get => settings.SensorHeight; }

        /// <summary>
        /// Readout time of the view 1 camera, in thousandths of the value DCAM reports, rounded up;
        /// refreshed by Connect and SetAOI.
        /// </summary>
        public int ReadoutTime { get; private set; }

        /// <summary>
        /// Returns null on success, otherwise a message carrying the settings manager's error text.
        /// </summary>
        public string Initialize(string name, MicroscopeAppServices services)
        {
            // load setting file
            string err = services.SettingsManager.LoadDriverSettings(name, out settings);
            if (err != null)
                return "Configuration file of camera driver is not valid. " + err;
            return null;
        }

        /// <summary>
        /// Any early return or exception leaves IsConnected false, so the finally block calls
        /// Disconnect and releases whatever was opened so far. A camera whose serial is null in the
        /// settings is simply not used, but a configured serial that matches no device fails the
        /// whole connect.
        /// </summary>
        public string Connect()
        {
            try
            {
                var errcode = new DCAMERR();
                // init library
                var paramInit = new DCAMAPI_INIT(0);
                errcode = dcamapi.init(ref paramInit);
                if (errcode.failed())
                    return "Cannot initialize camera library.";
                libraryInitialized = true;

                // check if camera is connected
                long dev_count = paramInit.iDeviceCount;
                if (dev_count < 1)
                    return "No camera found in the system.";

                // find camera
                int camera11Index = -1;
                int camera21Index = -1;
                // Each device's ID string is matched by substring against the configured serials.
                // If several devices match the same serial, the one with the highest index wins.
                for (int device_index = 0; device_index < dev_count; device_index++)
                {
                    string strbuf = "";
                    errcode = dcamdev.getstring((IntPtr)device_index, DCAMIDSTR.CAMERAID, ref strbuf);
                    if (errcode.failed())
                        return "Error while retrieveing camera serial number.";

                    if (settings.View1Camera1 != null && strbuf.Contains(settings.View1Camera1))
                    {
                        camera11Index = device_index;
                    }
                    if (settings.View2Camera1 != null && strbuf.Contains(settings.View2Camera1))
                    {
                        camera21Index = device_index;
                    }
                }
                if (settings.View1Camera1 != null && camera11Index == -1)
                {
                    return "Did not find camera with serial number '" + settings.View1Camera1 + "'.";
                }
                if (settings.View2Camera1 != null && camera21Index == -1)
                {
                    return "Did not find camera with serial number '" + settings.View2Camera1 + "'.";
                }
                // The view 1 camera is opened and configured before the view 2 camera. If the
                // second one fails, the finally block still closes the first.
                if (camera11Index != -1)
                {
                    // open camera1
                    var paramOpen = new DCAMDEV_OPEN(camera11Index);
                    errcode = dcamdev.open(ref paramOpen);
                    if (errcode.failed())
                        return "Error while connecting to the camera with serial number '" + settings.View1Camera1 + "'.";
                    view1camera1Handle = paramOpen.hdcam;
                    view1camera1Connected = true;

                    // initialize camera
                    string res = InitializeCamera(view1camera1Handle);
                    if (res != null)
                        return res;
                }
                if (camera21Index != -1)
                {
                    // open camera1
                    var paramOpen = new DCAMDEV_OPEN(camera21Index);
                    errcode = dcamdev.open(ref paramOpen);
                    if (errcode.failed())
                        return "Error while connecting to the camera with serial number '" + settings.View2Camera1 + "'.";
                    view2camera1Handle = paramOpen.hdcam;
                    view2camera1Connected = true;

                    // initialize camera
                    string res = InitializeCamera(view2camera1Handle);
                    if (res != null)
                        return res;
                }

                // set initial AOI
                string err = SetAOI(SensorWidth, SensorHeight, 0, 0);
                if (err != null)
                    return err;

                // update readout time
                if (!UpdateReadoutTime())
                    return "Error while getting readout time form the camera.";

                IsConnected = true;
                return null;
            }
            finally
            {
                // IsConnected becomes true only on the last success path, so this check catches
                // every failure return as well as thrown exceptions.
                if (!IsConnected)
                {
                    Disconnect();
                }
            }
        }

        /// <summary>
        /// Sets a fixed readout speed value, then external trigger, level-active and positive
        /// polarity, and allocates settings.BufferLength frames. It stops at the first property the
        /// camera rejects.
        /// </summary>
        private string InitializeCamera(IntPtr cameraHandle)
        {
            // set readout speed
            if (dcamprop.setvalue(cameraHandle, DCAMIDPROP.READOUTSPEED, 3).failed())
                return "Error while setting camera readout speed.";

            // set trigger mode
            if (dcamprop.setvalue(cameraHandle, DCAMIDPROP.TRIGGERSOURCE, (int)DCAMPROP.TRIGGERSOURCE.EXTERNAL).failed())
                return "Error while setting camera trigger source.";
            if (dcamprop.setvalue(cameraHandle, DCAMIDPROP.TRIGGERACTIVE, (int)DCAMPROP.TRIGGERACTIVE.LEVEL).failed())
                return "Error while setting camera trigger mode.";
            if (dcamprop.setvalue(cameraHandle, DCAMIDPROP.TRIGGERPOLARITY, (int)DCAMPROP.TRIGGERPOLARITY.POSITIVE).failed())
                return "Error while setting camera trigger polarity.";

            // allocate buffer
            if (dcambuf.alloc(cameraHandle, settings.BufferLength).failed())
                return "Error while allocating camera image buffer.";

            return null;
        }

        /// <summary>
        /// Each step is guarded by a flag, so calling this repeatedly or after a partial Connect is
        /// harmless. For each connected camera it stops capture if running, releases the buffer and
        /// closes the device, and it uninitializes the library last.
        /// </summary>
        public string Disconnect()
        {
            if (view1camera1Connected)
            {
                if (view1camera1Started)
                    dcamcap.stop(view1camera1Handle);
                dcambuf.release(view1camera1Handle, 0);

                dcamdev.close(view1camera1Handle);
                view1camera1Connected = false;

                AOIOffsetX = 0;
                AOIOffsetY = 0;
                AOIWidth = 0;
                AOIHeight = 0;
            }
            if (view2camera1Connected)
            {
                if (view2camera1Started)
                    dcamcap.stop(view2camera1Handle);
                dcambuf.release(view2camera1Handle, 0);

                dcamdev.close(view2camera1Handle);
                view2camera1Connected = false;
            }
            if (libraryInitialized)
            {
                dcamapi.uninit();
                libraryInitialized = false;
            }
            IsConnected = false;
            return null;
        }

        /// <summary>
        /// Reports connected if at least one of the two cameras is open.
        /// </summary>
        public string Ping()
        {
            if (view1camera1Connected || view2camera1Connected)
                return null;
            return "The camera is not connected.";
        }

        /// <summary>
        /// Meant to be called periodically. Any started camera whose last acquisition time is over
        /// 10 seconds old has its capture stopped, and a stop failure disconnects everything.
        /// </summary>
        public string Update()
        {
            if (!view1camera1Connected)
                return "The camera device is not connected.";

            if (view1camera1Started && (DateTime.UtcNow - view1camera1AcquireTime).TotalSeconds > 10.0)
            {
                var errcode = dcamcap.stop(view1camera1Handle);
                if (errcode.failed())
                {
                    Disconnect();
                    return "Error while stopping camera.";
                }
                view1camera1Started = false;
            }
            if (view2camera1Started && (DateTime.UtcNow - view2camera1AcquireTime).TotalSeconds > 10.0)
            {
                var errcode = dcamcap.stop(view2camera1Handle);
                if (errcode.failed())
                {
                    Disconnect();
                    return "Error while stopping camera.";
                }
                view2camera1Started = false;
            }
            return null;
        }

        /// <summary>
        /// Reads the sensor temperature of the view 1 camera only.
        /// </summary>
        public string ReadSensorTemperature(out double t)
        {
            double val = 0;
            dcamprop.getvalue(view1camera1Handle, DCAMIDPROP.SENSORTEMPERATURE, ref val);
            t = val;
            return null;
        }

        /// <summary>
        /// Clamps the size so that size plus the absolute offset fits the sensor. For example, with
        /// a 2048-wide sensor, width 2048 and offsetX 5, the width becomes 2043. It then centres
        /// the window and splits the offset between the two views, aligns each window to 4 pixels,
        /// stops any running capture, and reprograms both cameras.
        /// </summary>
        public string SetAOI(int width, int height, int offsetX, int offsetY)
        {
            // check if AOI makes an image smaller than 10 pixels
            if (width + Math.Abs(offsetX) > SensorWidth)
                width = SensorWidth - Math.Abs(offsetX);
            if (height + Math.Abs(offsetY) > SensorHeight)
                height = SensorHeight - Math.Abs(offsetY);
            if (width < 10 || height < 10)
                return "Offsets result in image less than 10px.";

            // compute image position on the two sensors
            int view1Left, view2Left;
            // Splits the offset so that view2Left minus view1Left equals offsetX, with the odd
            // pixel going to the view that moves further. For example, with sensor 2048, width
            // 1000 and offsetX 5, the centre is 524, view1Left is 524-2=522 and view2Left is
            // 524+2+1=527. With offsetX -5 the two values swap, giving 527 and 522.
            if (offsetX >= 0)
            {
                view1Left = (SensorWidth - width) / 2 - offsetX / 2;
                view2Left = (SensorWidth - width) / 2 + offsetX / 2 + (offsetX % 2);
            }
            else
            {
                view1Left = (SensorWidth - width) / 2 - offsetX / 2 - (offsetX % 2);
                view2Left = (SensorWidth - width) / 2 + offsetX / 2;
            }
            int view1Top, view2Top;
            if (offsetY >= 0)
            {
                view1Top = (SensorHeight - height) / 2 - offsetY / 2;
                view2Top = (SensorHeight - height) / 2 + offsetY / 2 + (offsetY % 2);
            }
            else
            {
                view1Top = (SensorHeight - height) / 2 - offsetY / 2 - (offsetY % 2);
                view2Top = (SensorHeight - height) / 2 + offsetY / 2;
            }
            // A flipped camera gets the window mirrored vertically. Its top edge becomes
            // SensorHeight minus the old top minus height, so the same scene region is read.
            if (settings.View1Camera1FlipVertically)
                view1Top = SensorHeight - view1Top - height;
            if (settings.View2Camera1FlipVertically)
                view2Top = SensorHeight - view2Top - height;

            // compute aligned AOI coordinates
            int aView1Left = (view1Left / 4) * 4;
            int aView1Top = (view1Top / 4) * 4;
            int aView2Left = (view2Left / 4) * 4;
            int aView2Top = (view2Top / 4) * 4;
            int aView1Width = ((width + (view1Left - aView1Left) + 3) / 4) * 4;
            int aView2Width = ((width + (view2Left - aView2Left) + 3) / 4) * 4;
            int aView1Height = ((height + (view1Top - aView1Top) + 3) / 4) * 4;
            int aView2Height = ((height + (view2Top - aView2Top) + 3) / 4) * 4;

            // store AOI offsets in buffer
            view1OffsetLeft = view1Left - aView1Left;
            view1OffsetTop = view1Top - aView1Top;
            view2OffsetLeft = view2Left - aView2Left;
            view2OffsetTop = view2Top - aView2Top;

            // stop acquisition
            if (view1camera1Started)
            {
                var errcode = dcamcap.stop(view1camera1Handle);
                if (errcode.failed())
                    return "Error while stopping camera before setting AOI.";
                view1camera1Started = false;
            }
            if (view2camera1Started)
            {
                var errcode = dcamcap.stop(view2camera1Handle);
                if (errcode.failed())
                    return "Error while stopping camera before setting AOI.";
                view2camera1Started = false;
            }

            string err = null;
            // set parameters
            if (view1camera1Connected)
            {
                err = SetAOICamera(view1camera1Handle, aView1Left, aView1Top, aView1Width, aView1Height);
            }
            if (err != null)
                return err;
            if (view2camera1Connected)
            {
                err = SetAOICamera(view2camera1Handle, aView2Left, aView2Top, aView2Width, aView2Height);
            }
            if (err != null)
                return err;

            // set offsets
            AOIOffsetX = offsetX;
            AOIOffsetY = offsetY;
            AOIWidth = width;
            AOIHeight = height;

            // update readout time
            if (!UpdateReadoutTime())
                return "Error while updating camera readout time.";

            return null;
        }

        /// <summary>
        /// Releases the frame buffer, because its frame size changes, and switches sub-array mode
        /// off while the four position and size values are written. Sub-array mode goes back on
        /// only when the window differs from the full sensor. Finally it reallocates
        /// settings.BufferLength frames, so on any failure in between the camera is left without a
        /// buffer.
        /// </summary>
        private string SetAOICamera(IntPtr cameraHandle, int left, int top, int width, int height)
        {
            // release buffer before changing ROI size			
            if (dcambuf.release(cameraHandle, 0).failed())
                return "Error when releasing camera buffer before setting AOI.";

            // disable AOI
            if (dcamprop.setvalue(cameraHandle, DCAMIDPROP.SUBARRAYMODE, (int)DCAMPROP.MODE.OFF).failed())
                return "Error when setting camera area mode to off.";

            // set parameters
            if (dcamprop.setvalue(cameraHandle, DCAMIDPROP.SUBARRAYHPOS, left).failed())
                return "Error when setting camera AOI left.";
            if (dcamprop.setvalue(cameraHandle, DCAMIDPROP.SUBARRAYHSIZE, width).failed())
                return "Error when setting camera AOI width.";
            if (dcamprop.setvalue(cameraHandle, DCAMIDPROP.SUBARRAYVPOS, top).failed())
                return "Error when setting camera AOI top.";
            if (dcamprop.setvalue(cameraHandle, DCAMIDPROP.SUBARRAYVSIZE, height).failed())
                return "Error when setting camera AOI height.";

            // enable area mode
            if (left != 0 || top != 0 || width != SensorWidth || height != SensorHeight)
            {
                if (dcamprop.setvalue(cameraHandle, DCAMIDPROP.SUBARRAYMODE, (int)DCAMPROP.MODE.ON).failed())
                    return "Error when setting camera area mode to on.";
            }

            // allocate buffer
            if (dcambuf.alloc(cameraHandle, settings.BufferLength).failed())
                return "Error while allocating camera image buffer after setting AOI.";

            return null;
        }

        /// <summary>
        /// Starts sequence capture only on a requested camera that is not already running, and
        /// zeroes its ring counters. The acquisition time is refreshed on every call for each
        /// requested camera, so repeated calls keep capture from being stopped by Update.
        /// </summary>
        public string AcquireInitialize(bool camera1, bool camera2)
        {
            // start acquisition
            if (camera1 && !view1camera1Started)
            {
                var errcode = dcamcap.start(view1camera1Handle, DCAMCAP_START.SEQUENCE);
                if (errcode.failed())
                    return "Error while starting acquisition.";
                view1camera1NewestFrame = 0;
                view1camera1FrameCount = 0;
                view1camera1TransferredCount = 0;
                view1camera1Started = true;
            }
            if (camera1)
                view1camera1AcquireTime = DateTime.UtcNow;
            if (camera2 && !view2camera1Started)
            {
                var errcode = dcamcap.start(view2camera1Handle, DCAMCAP_START.SEQUENCE);
                if (errcode.failed())
                    return "Error while starting acquisition.";
                view2camera1NewestFrame = 0;
                view2camera1FrameCount = 0;
                view2camera1TransferredCount = 0;
                view2camera1Started = true;
            }
            if (camera2)
                view2camera1AcquireTime = DateTime.UtcNow;
            return null;
        }

        /// <summary>
        /// Validates the two sequences, then for each sequence element repeats frames times a pass
        /// over its channels. Each channel takes one frame from the selected camera or cameras and
        /// writes it into buffer. Returns null on success, a message on cancellation or frame
        /// errors, and throws ArgumentException for malformed input or cameras not started.
        /// </summary>
        public string Acquire(int frames, ReadOnlyCollection<ReadOnlyCollection<int>> channelSequence, ImageBuffer buffer, bool view1, bool view2, ReadOnlyCollection<ReadOnlyCollection<int>> cameraSequence, CancellationToken cancellationToken)
        {
            if (cameraSequence.Count != channelSequence.Count)
                throw new ArgumentException("First dimension of channelSequence not equal to cameraSequence!");

            // check that channelSequence is valid and check camers used in sequences
            int nextChannel = -1;
            int nCameras = 1;
            int sequenceIndex = 0;
            bool camera11Used = false;
            bool camera21Used = false;
            foreach (var sequenceElement in channelSequence)
            {
                var cameraSequenceElement = cameraSequence[sequenceIndex];
                sequenceIndex++;
                if (cameraSequenceElement.Count != sequenceElement.Count)
                    throw new ArgumentException("Size of channelSequence element not equal to cameraSequence element!");

                foreach (var camId in cameraSequenceElement)
                {
                    if (camId != 0 && camId != 1)
                        throw new ArgumentException("Invalid camera index in cameraSequence!");
                    if (camId + 1 > nCameras)
                        nCameras = camId + 1;
                    if (camId == 0)
                        camera11Used = true;
                    if (camId == 1)
                        camera21Used = true;
                }
                foreach (var channel in sequenceElement)
                {
                    if (channel != nextChannel + 1)
                        throw new ArgumentException("Format of channelSequence is not valid!");
                    nextChannel = channel;
                }
            }
            // check view camera initialization
            if (nCameras == 1 && view1 && !view1camera1Started)
                throw new ArgumentException("Camera 1-1 not initialized to correct state!");
            if (nCameras == 1 && view2 && !view2camera1Started)
                throw new ArgumentException("Camera 2-1 not initialized to correct state!");
            if (nCameras == 2 && !view1)
                throw new ArgumentException("Two cameras must use view 1");
            if (nCameras == 2 && view2)
                throw new ArgumentException("Two cameras cannot use view 2");
            if (nCameras == 2 && camera11Used && !view1camera1Started)
                throw new ArgumentException("Camera 1 not initialized to correct state!");
            if (nCameras == 2 && camera21Used && !view2camera1Started)
                throw new ArgumentException("Camera 2 not initialized to correct state!");

            sequenceIndex = 0;
            try
            {
                foreach (var sequenceElement in channelSequence)
                {
                    var cameraSequenceElement = cameraSequence[sequenceIndex];
                    sequenceIndex++;
                    for (int frame = 0; frame < frames; frame++)
                    {

                        int cameraSequenceIndex = 0;
                        foreach (var channel in sequenceElement)
                        {
                            if (cancellationToken.IsCancellationRequested)
                                return "Acquisition cancelled.";

                            int cameraIndex = cameraSequenceElement[cameraSequenceIndex];
                            cameraSequenceIndex++;

                            // In one-camera mode cameraIndex is always 0 here, so the view 1
                            // branch reads only the view 1 camera. In two-camera mode the index
                            // picks which camera's frame fills slot 0 for this channel.
                            if (view1)
                            {
                                if (cameraIndex == 0)
                                {
                                    DCAMBUF_FRAME bufFrame;
                                    string err = GetCameraImage(view1camera1Handle, ref view1camera1FrameCount, ref view1camera1NewestFrame, ref view1camera1TransferredCount, out bufFrame);
                                    // On a frame error both cameras that may be running are
                                    // stopped and both started flags cleared, so the next
                                    // acquisition must call AcquireInitialize again.
                                    if (err != null)
                                    {
                                        dcamcap.stop(view1camera1Handle);
                                        if (view2 || camera21Used)
                                            dcamcap.stop(view2camera1Handle);
                                        view1camera1Started = false;
                                        view2camera1Started = false;
                                        return err;
                                    }
                                    if (cancellationToken.IsCancellationRequested)
                                        return "Acquisition cancelled.";

                                    buffer.WriteImage(channel, 0, bufFrame.buf, bufFrame.rowbytes, settings.View1Camera1FlipVertically, view1OffsetLeft, view1OffsetTop);
                                }
                                if (cancellationToken.IsCancellationRequested)
                                    return "Acquisition cancelled.";
                                if (cameraIndex == 1)
                                {
                                    DCAMBUF_FRAME bufFrame;
                                    string err = GetCameraImage(view2camera1Handle, ref view2camera1FrameCount, ref view2camera1NewestFrame, ref view2camera1TransferredCount, out bufFrame);
                                    if (err != null)
                                    {
                                        if (camera11Used)
                                            dcamcap.stop(view1camera1Handle);
                                        dcamcap.stop(view2camera1Handle);
                                        view1camera1Started = false;
                                        view2camera1Started = false;
                                        return err;
                                    }
                                    if (cancellationToken.IsCancellationRequested)
                                        return "Acquisition cancelled.";

                                    buffer.WriteImage(channel, 0, bufFrame.buf, bufFrame.rowbytes, settings.View2Camera1FlipVertically, view2OffsetLeft, view2OffsetTop);
                                }
                            }
                            if (cancellationToken.IsCancellationRequested)
                                return "Acquisition cancelled.";
                            // The view 2 camera fills slot 1 when view 1 is also being read, and
                            // slot 0 otherwise, as the third argument of WriteImage shows.
                            if (view2)
                            {
                                DCAMBUF_FRAME bufFrame;
                                string err = GetCameraImage(view2camera1Handle, ref view2camera1FrameCount, ref view2camera1NewestFrame, ref view2camera1TransferredCount, out bufFrame);
                                if (err != null)
                                {
                                    if (view1 && camera11Used)
                                        dcamcap.stop(view1camera1Handle);
                                    dcamcap.stop(view2camera1Handle);
                                    view1camera1Started = false;
                                    view2camera1Started = false;
                                    return err;
                                }
                                if (cancellationToken.IsCancellationRequested)
                                    return "Acquisition cancelled.";

                                buffer.WriteImage(channel, view1 ? 1 : 0, bufFrame.buf, bufFrame.rowbytes, settings.View2Camera1FlipVertically, view2OffsetLeft, view2OffsetTop);
                            }
                        }
                    }
                }
            }
            finally
            {
                // Runs on every exit, but only stops the cameras when cancellation was requested.
                // Normal completion and frame errors leave the started flags as set above.
                if (cancellationToken.IsCancellationRequested)
                {
                    if (view1camera1Started)
                        dcamcap.stop(view1camera1Handle);
                    if (view2camera1Started)
                        dcamcap.stop(view2camera1Handle);
                    view1camera1Started = false;
                    view2camera1Started = false;
                }
            }

            // A completed acquisition counts as activity, so Update's 10 second idle timer
            // restarts.
            if (view1)
                view1camera1AcquireTime = DateTime.UtcNow;
            if (view2)
                view2camera1AcquireTime = DateTime.UtcNow;
            return null;
        }

        /// <summary>
        /// Polls transfer info every 20 ms until the camera reports more frames than have been
        /// handed out. It gives up once more than 5000 ms of sleeps have passed. It then locks the
        /// oldest untransferred frame, so frames come out in capture order.
        /// </summary>
        private string GetCameraImage(IntPtr cameraHandle, ref int frameCount, ref int newestFrame, ref int transferredCount, out DCAMBUF_FRAME bufFrame)
        {
            bufFrame = new DCAMBUF_FRAME(0);
            DCAMERR errcode;
            int timeout = 0;
            while (frameCount == transferredCount)
            {
                var paramTransferInfo = new DCAMCAP_TRANSFERINFO(0);
                errcode = dcamcap.transferinfo(cameraHandle, ref paramTransferInfo);
                if (errcode.failed())
                    return "Error while retrieving image from buffer.";
                newestFrame = paramTransferInfo.nNewestFrameIndex;
                frameCount = paramTransferInfo.nFrameCount;

                if (frameCount == transferredCount)
                {
                    // new image not received yet
                    if (timeout > 5000)  // 5s
                        return "No image received from the camera within the timeout.";
                    Thread.Sleep(20);
                    timeout += 20;
                }

            }

            // If the backlog reaches BufferLength, the ring has wrapped over frames not yet handed
            // out, so the acquisition is refused.
            if (frameCount - transferredCount >= settings.BufferLength)
                return "Camera driver buffer full.";

            // Maps the next frame to its ring slot by stepping back from the newest slot by the
            // number of frames still pending. For example, with BufferLength 10, frameCount 12,
            // newestFrame 1 and transferredCount going from 9 to 10, the result is 1-(12-10) = -1,
            // which wraps to slot 9, the tenth frame.
            transferredCount++;
            int frameIndex = newestFrame - (frameCount - transferredCount);
            if (frameIndex < 0)
                frameIndex = settings.BufferLength + frameIndex;

            // lock frame in buffer
            bufFrame.iFrame = frameIndex;
            // Only 16-bit monochrome frames are accepted. Any other pixel type throws rather than
            // returning an error string.
            dcambuf.lockframe(cameraHandle, ref bufFrame);
            if (bufFrame.type != DCAM_PIXELTYPE.MONO16)
                throw new Exception("Unsupported pixel type of Hamamatsu camera.");

            return null;
        }

        /// <summary>
        /// Reads the view 1 camera's readout time, multiplies it by 1000 and rounds up; for
        /// example, 0.0104 becomes 11. Returns false without changing ReadoutTime if the read
        /// fails.
        /// </summary>
        private bool UpdateReadoutTime()
        {
            double readoutTime = 0;
            var errcode = dcamprop.getvalue(view1camera1Handle, DCAMIDPROP.TIMING_READOUTTIME, ref readoutTime);
            if (errcode.failed())
                return false;
            ReadoutTime = (int)Math.Ceiling(readoutTime * 1000);
            return true;
        }

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Runs at most once, guarded by disposedValue. It releases buffers and closes devices that
        /// are still marked connected, then uninitializes the library if it was initialized; the
        /// disposing flag does not change what is done.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (view1camera1Connected)
                {
                    dcambuf.release(view1camera1Handle, 0);
                    dcamdev.close(view1camera1Handle);
                }
                if (view2camera1Connected)
                {
                    dcambuf.release(view2camera1Handle, 0);
                    dcamdev.close(view2camera1Handle);
                }
                if (libraryInitialized)
                {
                    dcamapi.uninit();
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        ~HamamatsuCameraDriver()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(false);
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            // Dispose has already released the camera resources, so the finalizer is not needed
            // afterwards.
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}
