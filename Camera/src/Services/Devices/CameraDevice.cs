/*
 * Controls a camera through a selectable driver and connects it to an image buffer, an image
 * saver, an image viewer and an optional XYZ stage. Initialize loads component, objective and user
 * settings and sizes the buffer from the sensor. Set and ConnectTask apply a named camera entry
 * and a named storage entry: they copy storage options, compute the XY voxel size and program the
 * driver's AOI. AcquireStart runs AcquireTask on the device task and blocks only until the driver
 * has initialized. Every user setting has a pending object that edits go to and an active object
 * that is read. Freeze makes the active object a clone, and Unfreeze makes both fields point at
 * the same object again. LoadDependencies must supply the viewer before the first acquisition,
 * because the acquisition path dereferences ImageViewer without a null check.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using Camera.Models;
using Camera.Models.Settings;
using Camera.Services.Devices.Models;
using Camera.Services.Drivers;
using ImageIO.Models;
using ImageIO.Services;
using ImageIO.Services.ImageProviders;
using ImageIO.Services.ImageProviders.ImageReaders;
using ImageViewer.Models;
using MicroscopeCommon.Models.Settings;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Devices;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Settings;
using SoftwareCommon.Models.Settings.UserSettings;
using StageXYZ.Services.Devices;

namespace Camera.Services.Devices
{
    public class CameraDevice : BaseDevice<ICameraDriver>
    {
        #region Constants

        private const string CompanyName = "Example Instruments";
        private const string SoftwareName = "Example Microscope Control Software";

        private const string DeviceUserSettingsName = "DeviceSettings";
        private const string CameraSettingsName = "CameraSettings";
        private const string StorageSettingsName = "StorageSettings";

        /// <summary>
        /// Used both to size each buffer slot and in the metadata ImageSize; for a 2048 x 2048
        /// sensor a slot is 2048 * 2048 * 2 = 8,388,608 bytes.
        /// </summary>
        private const int BytesPerPixel = 2;

        #endregion

        #region Constructors

        /// <summary>
        /// The pending lists exist before Initialize fills them; the active fields start as the
        /// same instances, so nothing counts as pending until FreezeUserSettings clones them.
        /// </summary>
        public CameraDevice()
        {
            // InitializeCameraSettings reads DeviceSettings.MagFactors[0], so it only works once
            // Initialize has loaded DeviceSettings.
            _pendingCameraSettings =
                new UserSettingsList<CameraUserSettings>("Camera", InitializeCameraSettings);
            _pendingCameraSettings.SetOwner(this);
            _activeCameraSettings = _pendingCameraSettings;

            _pendingStorageSettings = new UserSettingsList<StorageUserSettings>("Storage");
            _pendingStorageSettings.SetOwner(this);
            _activeStorageSettings = _pendingStorageSettings;
        }

        #endregion

        #region Overrides of BaseDevice

        /// <summary>
        /// The driver types the base device can choose from; a new list is built on every access.
        /// </summary>
        protected override ReadOnlyCollection<Type> DriversType
            =>
                (new List<Type> {typeof(AndorCameraDriver), typeof(HamamatsuCameraDriver), typeof(SoftwareCameraDriver)})
                .AsReadOnly();

        #endregion

        #region Fields

        private readonly UserSettingsList<CameraUserSettings> _pendingCameraSettings;
        private readonly UserSettingsList<StorageUserSettings> _pendingStorageSettings;
        private ImageSaver _imageSaver;
        private StageXYZDevice _stageXYZDevice;
        /// <summary>
        /// Null until the first acquisition; CheckDisplayReset uses it to tell whether a live run
        /// follows another live run.
        /// </summary>
        private AcquisitionContext? _previousAcquisitionContext;

        #endregion

        #region Properties

        /// <summary>
        /// The executing assembly's version, written into every image's metadata.
        /// </summary>
        private static Version SoftwareVersion
            => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

        public CameraComponentSettings DeviceSettings { get; private set; }
        public CameraDeviceObjectiveSettings ObjectiveSettings { get; private set; }
        /// <summary>
        /// Exposes the pending list, so edits made through it reach SetTask only while unfrozen or
        /// after the next freeze.
        /// </summary>
        public UserSettingsList<CameraUserSettings> CameraSettings => _pendingCameraSettings;
        public UserSettingsList<StorageUserSettings> StorageSettings => _pendingStorageSettings;
        public ImageBuffer Buffer { get; private set; }
        public ImageViewer.Models.ImageViewer ImageViewer { get; private set; }

        #endregion

        #region Private Fields

        /// <summary>
        /// SaveUserSettings, ConnectTask and SetTask read the active fields; they are either the
        /// pending objects themselves or frozen clones of them.
        /// </summary>
        private CameraDeviceUserSettings _activeDeviceUserSettings;
        private CameraDeviceUserSettings _pendingDeviceUserSettings;
        private UserSettingsList<CameraUserSettings> _activeCameraSettings;
        private UserSettingsList<StorageUserSettings> _activeStorageSettings;
        private string _currentCameraSettings;
        private string _currentStorageSettings;
        private double? _sensorTemperature;
        private int _sensorWidth;
        private int _sensorHeight;
        private int _aoiOffsetX;
        private int _aoiOffsetY;
        private int _aoiWidth;
        private int _aoiHeight;
        private string _storagePath;
        private string _storageDirectory;
        private string _storageFile;
        private string _storageFormat;
        private string _storageCompression;
        private bool _storageProject;
        private bool _storageAutosave;
        private double _magFactor;
        private double _voxelXYSize;
        #endregion

        #region Properties

        /// <summary>
        /// Extends the base command list with the five camera-specific commands; a new list is
        /// built on every access.
        /// </summary>
        public override ReadOnlyCollection<Type> CommandsType
            =>
                (new List<Type>(base.CommandsType)
                 {
                     typeof(Models.Commands.DisplayedViewSetCommand),
                     typeof(Models.Commands.ImageGetCommand),
                     typeof(Models.Commands.ImageInfoGetCommand),
                     typeof(Models.Commands.OffsetGetCommand),
                     typeof(Models.Commands.OffsetSetCommand)
                 }).AsReadOnly();

        /// <summary>
        /// While unfrozen, the active and pending fields are the same objects, so every comparison
        /// is equal and this returns false. After a freeze it returns true once any pending
        /// object's ModifiedVersion moves away from its snapshot.
        /// </summary>
        public override bool HasPendingChanges
        {
            get
            {
                lock (ObjectLock)
                {
                    if (_pendingDeviceUserSettings.ModifiedVersion != _activeDeviceUserSettings.ModifiedVersion)
                        return true;
                    if (_pendingCameraSettings.ModifiedVersion != _activeCameraSettings.ModifiedVersion)
                        return true;
                    if (_pendingStorageSettings.ModifiedVersion != _activeStorageSettings.ModifiedVersion)
                        return true;

                    return false;
                }
            }
        }

        public string CurrentCameraSettings
        {
            get => GetProperty(ref _currentCameraSettings);
            private set => SetProperty(ref _currentCameraSettings, value);
        }

        public string CurrentStorageSettings
        {
            get => GetProperty(ref _currentStorageSettings);
            private set => SetProperty(ref _currentStorageSettings, value);
        }

        /// <summary>
        /// Null means the last temperature read failed. The equality guard skips SetProperty when
        /// Update reads the same value again.
        /// </summary>
        public double? SensorTemperature
        {
            get => GetProperty(ref _sensorTemperature);
            private set
            {
                if (_sensorTemperature == value)
                    return;

                SetProperty(ref _sensorTemperature, value);
            }
        }

        public int SensorWidth
        {
            get => GetProperty(ref _sensorWidth);
            private set => SetProperty(ref _sensorWidth, value);
        }

        public int SensorHeight
        {
            get => GetProperty(ref _sensorHeight);
            private set => SetProperty(ref _sensorHeight, value);
        }

        public int AOIOffsetX
        {
            get => GetProperty(ref _aoiOffsetX);
            private set
            {
                if (_aoiOffsetX == value)
                    return;

                SetProperty(ref _aoiOffsetX, value);
            }
        }

        public int AOIOffsetY
        {
            get => GetProperty(ref _aoiOffsetY);
            private set
            {
                if (_aoiOffsetY == value)
                    return;

                SetProperty(ref _aoiOffsetY, value);
            }
        }

        /// <summary>
        /// Only a real change reaches SetProperty and forwards the new AOI size to the stage;
        /// UpdateStageCameraInfo does nothing until LoadDependencies supplies a stage.
        /// </summary>
        public int AOIWidth
        {
            get => GetProperty(ref _aoiWidth);
            private set
            {
                if (_aoiWidth == value)
                    return;

                SetProperty(ref _aoiWidth, value);
                UpdateStageCameraInfo();
            }
        }

        public int AOIHeight
        {
            get => GetProperty(ref _aoiHeight);
            private set
            {
                if (_aoiHeight == value)
                    return;

                SetProperty(ref _aoiHeight, value);
                UpdateStageCameraInfo();
            }
        }

        public string StoragePath
        {
            get => GetProperty(ref _storagePath);
            private set => SetProperty(ref _storagePath, value);
        }

        public string StorageDirectory
        {
            get => GetProperty(ref _storageDirectory);
            private set => SetProperty(ref _storageDirectory, value);
        }

        public string StorageFile
        {
            get => GetProperty(ref _storageFile);
            private set => SetProperty(ref _storageFile, value);
        }

        public string StorageFormat
        {
            get => GetProperty(ref _storageFormat);
            private set => SetProperty(ref _storageFormat, value);
        }

        public string StorageCompression
        {
            get => GetProperty(ref _storageCompression);
            private set => SetProperty(ref _storageCompression, value);
        }

        public bool StorageProject
        {
            get => GetProperty(ref _storageProject);
            private set => SetProperty(ref _storageProject, value);
        }

        public bool StorageAutosave
        {
            get => GetProperty(ref _storageAutosave);
            private set => SetProperty(ref _storageAutosave, value);
        }

        public string Objective => ObjectiveSettings.Objective;

        public double MagFactor
        {
            get => GetProperty(ref _magFactor);
            private set => SetProperty(ref _magFactor, value);
        }

        /// <summary>
        /// Unlike the AOI setters there is no equality guard, so every assignment from SetTask
        /// pushes camera info to the stage.
        /// </summary>
        public double VoxelXYSize
        {
            get => GetProperty(ref _voxelXYSize);
            private set
            {
                SetProperty(ref _voxelXYSize, value);
                UpdateStageCameraInfo();
            }
        }

        #endregion


        #region Overrides of BaseDevice

        /// <summary>
        /// Each step returns the first error string it meets and leaves later state unset; null
        /// means success. Sensor size is read from the driver first because the buffer size depends
        /// on it.
        /// </summary>
        public override string Initialize(string name, MicroscopeAppServices services)
        {
            string error = base.Initialize(name, services);
            if (error != null) return error;

            SensorWidth = Driver.SensorWidth;
            SensorHeight = Driver.SensorHeight;

            error = services.SettingsManager.LoadComponentSettings(name, out CameraComponentSettings deviceSettings);
            if (error != null) return "Settings are not valid. " + error;
            // Views feeds the buffer image count and the range check in DisplayedViewSetCommand,
            // so only 1 or 2 is accepted.
            if (deviceSettings.Views != 1 && deviceSettings.Views != 2)
                return "Settings are not valid. Views mut be 1 or 2.";
            DeviceSettings = deviceSettings;

            error = services.SettingsManager.LoadObjectiveSettings(name, out CameraDeviceObjectiveSettings objectiveSettings);
            if (error != null) return "Objective settings are not valid. " + error;
            // A null result is replaced by a default object, whose offsets start at 0.
            ObjectiveSettings = objectiveSettings ?? new CameraDeviceObjectiveSettings();
            ObjectiveSettings.SetOwner(this);

            error = services.SettingsManager.LoadUserSettings(name, DeviceUserSettingsName,
                                                              out _pendingDeviceUserSettings);
            if (error != null) return "User settings are not valid. " + error;
            _pendingDeviceUserSettings.SetOwner(this);
            // Same instance as pending until the first freeze.
            _activeDeviceUserSettings = _pendingDeviceUserSettings;

            error = services.SettingsManager.LoadUserSettingsList(name, CameraSettingsName,
                                                                  _pendingCameraSettings);
            if (error != null) return "Camera settings are not valid. " + error;

            error = services.SettingsManager.LoadUserSettingsList(name, StorageSettingsName,
                                                                  _pendingStorageSettings);
            if (error != null) return "Storage settings are not valid. " + error;

            // For example, BufferLength 10, Channels 2 and Views 2 give 40 slots. Each slot is
            // sized for the full sensor, so any AOI fits.
            int imageCount = DeviceSettings.BufferLength * DeviceSettings.Channels * DeviceSettings.Views;
            int bufferSize = SensorWidth * SensorHeight * BytesPerPixel;
            Buffer = new ImageBuffer(imageCount, bufferSize);
            _imageSaver = new ImageSaver(Buffer);

            return null;
        }

        /// <summary>
        /// Stops any save in progress before base disposal. The null-conditional covers devices
        /// whose Initialize failed before the saver was created.
        /// </summary>
        public override void Dispose()
        {
            _imageSaver?.AbortSavingImages();
            base.Dispose();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The stage is optional and every use of it is null-checked. The viewer is required before
        /// AcquireStart.
        /// </summary>
        public void LoadDependencies(StageXYZDevice stageXYZDevice, ImageViewer.Models.ImageViewer imageViewer)
        {
            _stageXYZDevice = stageXYZDevice;
            ImageViewer = imageViewer;
        }

        /// <summary>
        /// Writes the active objects in a fixed order under the lock and stops at the first
        /// failure, so later settings are not written in that call.
        /// </summary>
        public override string SaveUserSettings(string directory)
        {
            lock (ObjectLock)
            {
                var error = Services.SettingsManager.SaveSettings(directory,
                                                                  Name,
                                                                  DeviceUserSettingsName,
                                                                  _activeDeviceUserSettings);
                if (error != null) return error;

                error = Services.SettingsManager.SaveSettings(directory,
                                                              Name,
                                                              CameraSettingsName,
                                                              _activeCameraSettings);
                if (error != null) return error;

                error = Services.SettingsManager.SaveSettings(directory,
                                                              Name,
                                                              StorageSettingsName,
                                                              _activeStorageSettings);
                if (error != null) return error;
            }

            return null;
        }

        /// <summary>
        /// Snapshots pending into new active objects, so later edits leave ConnectTask, SetTask and
        /// saving unaffected until the next freeze. Each clone is re-owned by this device.
        /// </summary>
        public override void FreezeUserSettings()
        {
            lock (ObjectLock)
            {
                _activeDeviceUserSettings = (CameraDeviceUserSettings) _pendingDeviceUserSettings.Clone();
                _activeDeviceUserSettings.SetOwner(this);

                _activeCameraSettings = (UserSettingsList<CameraUserSettings>) _pendingCameraSettings.Clone();
                _activeCameraSettings.SetOwner(this);

                _activeStorageSettings = (UserSettingsList<StorageUserSettings>) _pendingStorageSettings.Clone();
                _activeStorageSettings.SetOwner(this);
            }
        }

        /// <summary>
        /// Drops the snapshots by pointing active back at pending, which also makes
        /// HasPendingChanges false.
        /// </summary>
        public override void UnfreezeUserSettings()
        {
            lock (ObjectLock)
            {
                _activeDeviceUserSettings = _pendingDeviceUserSettings;
                _activeCameraSettings = _pendingCameraSettings;
                _activeStorageSettings = _pendingStorageSettings;
            }
        }

        /// <summary>
        /// Persists the objective settings, including offsets stored by DeviceOffsetSet, which are
        /// otherwise held only in memory.
        /// </summary>
        public string SaveCameraOffset()
            => Services.SettingsManager.SaveObjectiveSettings(Name, ObjectiveSettings);

        #endregion

        #region Task

        /// <summary>
        /// A temperature read error sets SensorTemperature to null but does not stop the AOI
        /// refresh. That error is still returned after the refresh.
        /// </summary>
        protected override string Update()
        {
            var error = base.Update();
            if (error != null)
                return error;

            error = Driver.ReadSensorTemperature(out double temperature);
            // A failed read yields null rather than a stale or zero temperature.
            SensorTemperature = (error == null) ? temperature : default(double?);
            AOIOffsetX = Driver.AOIOffsetX;
            AOIOffsetY = Driver.AOIOffsetY;
            AOIWidth = Driver.AOIWidth;
            AOIHeight = Driver.AOIHeight;

            return error;
        }

        #endregion


        #region Private Methods

        /// <summary>
        /// Defaults a new camera entry to the full sensor and the first configured magnification
        /// factor; MagFactors must not be empty.
        /// </summary>
        private void InitializeCameraSettings(CameraUserSettings cameraSettings)
        {
            cameraSettings.AOIWidth = SensorWidth;
            cameraSettings.AOIHeight = SensorHeight;
            cameraSettings.MagFactor = DeviceSettings.MagFactors[0];
        }

        private void UpdateStageCameraInfo()
            => _stageXYZDevice?.UpdateCameraInfo(AOIWidth, AOIHeight, VoxelXYSize);

        #endregion

        #region Device Task

        /// <summary>
        /// Syncs the AOI properties with the driver, then applies the entry names stored in the
        /// active device user settings. The names are copied under the lock so SetTask gets a
        /// consistent pair.
        /// </summary>
        protected override string ConnectTask()
        {
            var error = base.ConnectTask();
            if (error != null)
                return error;

            AOIOffsetX = Driver.AOIOffsetX;
            AOIOffsetY = Driver.AOIOffsetY;
            AOIWidth = Driver.AOIWidth;
            AOIHeight = Driver.AOIHeight;

            string cameraSettings;
            string storageSettings;

            lock (ObjectLock)
            {
                cameraSettings = _activeDeviceUserSettings.CameraSettings;
                storageSettings = _activeDeviceUserSettings.StorageSettings;
            }

            return SetTask(cameraSettings, storageSettings);
        }

        /// <summary>
        /// Returns as soon as the driver's acquisition initialization finishes, with that step's
        /// error. The rest of AcquireTask keeps running on the device task, and its final error
        /// does not reach this caller. If queuing fails, the queuing error is returned without
        /// waiting.
        /// </summary>
        public DeviceTaskResult AcquireStart(AcquisitionParameters parameters,
                                             AcquisitionContext context,
                                             CancellationToken cancellationToken = default,
                                             bool canSave = true)
        {
            var taskResult = new AcquireStartResult();
            var result = BeginInvokeTask(() => AcquireTask(parameters, context, cancellationToken, canSave, taskResult),
                                         "Acquire");
            if (result.Error != null)
                return result;

            // Released by AcquireTask whether or not initialization failed, so this wait cannot
            // outlive the initialization step.
            taskResult.AcquireStartFinished.Wait();
            return new DeviceTaskResult(taskResult.Error);
        }

        private string AcquireTask(AcquisitionParameters parameters,
                                   AcquisitionContext context,
                                   CancellationToken cancellationToken,
                                   bool canSave,
                                   AcquireStartResult acquireStartResult = null)
        {
            // Must run before Buffer.Initialize and CheckImageProvider so display caches are reset
            // before new images arrive. It also records the context for the next call.
            CheckDisplayReset(parameters, context);
            CheckCameraUsed(parameters, out bool camera1Used, out bool camera2Used);
            var error = Driver.AcquireInitialize(camera1Used, camera2Used);

            // Null when AcquireTask is called without the AcquireStart handoff. Error is assigned
            // before Set so the waiting caller reads the final value.
            if (acquireStartResult != null)
            {
                acquireStartResult.Error = error;
                acquireStartResult.AcquireStartFinished.Set();
            }

            if (error != null)
                return error;

            // For example, View1 and View2 both true give 2 views; neither true gives 0, which
            // makes bufferCount 0.
            var viewCount = 0;
            if (parameters.View1)
                viewCount++;
            if (parameters.View2)
                viewCount++;

            // Defaults to 1 when no stage is attached.
            var direction = 1;
            if (_stageXYZDevice != null)
                direction = _stageXYZDevice.ZStackDirection;

            var type = ImageType.Raw;
            // ChannelNames must not be empty, or First throws. Only the first channel's name
            // decides the image type.
            if (parameters.ChannelNames.First() == "Photomanipulation")
            {
                type = ImageType.Photomanipulation;
            }

            var imageMetadata = new ImageMetadata(parameters.TimePoint,
                                                  parameters.Settings,
                                                  parameters.Position,
                                                  parameters.TileId,
                                                  parameters.TimeDelta,
                                                  parameters.TimeInterval,
                                                  VoxelXYSize,
                                                  VoxelXYSize,
                                                  parameters.VoxelSizeZ,
                                                  parameters.Coordinates,
                                                  direction,
                                                  new ImageSize(Driver.AOIWidth,
                                                                Driver.AOIHeight,
                                                                parameters.TimePoint,
                                                                parameters.FrameCount,
                                                                parameters.ChannelCount,
                                                                viewCount,
                                                                parameters.TileCount,
                                                                BytesPerPixel),
                                                  parameters.ChannelNames,
                                                  parameters.ChannelColors,
                                                  type,
                                                  CompanyName,
                                                  SoftwareName,
                                                  SoftwareVersion);

            // For example, FrameCount 5, ChannelSequence entries with counts 2 and 1, and two
            // views give 5 * 3 * 2 = 30 images.
            var bufferCount = parameters.FrameCount * parameters.ChannelSequence.Sum(c => c.Count) * viewCount;
            Buffer.Initialize(imageMetadata, context.IsFirstImage, bufferCount, context.Mode == AcquisitionContext.AcquisitionMode.Live);
            string experimentDirectory = null;

            // Images are saved only when the caller allows it and autosave is enabled.
            var autosave = StorageAutosave;
            var saveImages = canSave && autosave;

            // The experiment directory is only resolved when saving, and it stays null otherwise,
            // which CheckImageProvider relies on.
            if (saveImages)
            {
                experimentDirectory = Path.Combine(StoragePath, parameters.ExperimentDirectoryName);
                var storageProject = StorageProject;
                // Project will break manipulation metadata, so force disable it
                if (type == ImageType.Photomanipulation) storageProject = false;

                _imageSaver.StartSavingImages(
                        experimentDirectory,
                        StorageDirectory,
                        StorageFile,
                        StorageFormat,
                        StorageCompression,
                        storageProject);
            }

            // Called after the saver starts so a reader can be opened on the experiment directory.
            CheckImageProvider(context, StorageFormat, experimentDirectory, saveImages);

            // Runs the whole acquisition on this thread, filling Buffer while the saver drains it.
            error = Driver.Acquire(parameters.FrameCount,
                                   parameters.ChannelSequence,
                                   Buffer,
                                   parameters.View1,
                                   parameters.View2,
                                   parameters.CameraSequence,
                                   cancellationToken);

            // On success it waits for every image to be written; on a driver error it aborts the
            // remaining saves.
            if (saveImages)
            {
                if (error == null)
                    _imageSaver.WaitSavingComplete();
                else
                    _imageSaver.AbortSavingImages();
            }

            // Cancellation is reported as success even if the driver returned an error; the saver
            // has already been waited on or aborted above.
            if (cancellationToken.IsCancellationRequested)
                return null;

            return error;
        }

        /// <summary>
        /// The very first acquisition never resets displays because no previous context exists.
        /// Later acquisitions reset only on their first image.
        /// </summary>
        private void CheckDisplayReset(AcquisitionParameters parameters, AcquisitionContext context)
        {
            if (_previousAcquisitionContext.HasValue)
            {
                if (context.IsFirstImage)
                {
                    // The display is fully reset unless a live acquisition follows another live acquisition
                    bool fullReset =
                            !(context.Mode == AcquisitionContext.AcquisitionMode.Live &&
                              _previousAcquisitionContext?.Mode == AcquisitionContext.AcquisitionMode.Live);

                    foreach (var imageDisplay in ImageViewer.Displays)
                    {
                        if (fullReset)
                            imageDisplay.ResetChannelDisplaySettingsCache();
                        else
                            imageDisplay.ResetChannelColorCache();

                        // Non-live acquisitions move every display back to the default dataset
                        // position; live runs keep the user's position.
                        if (context.Mode != AcquisitionContext.AcquisitionMode.Live)
                        {
                            imageDisplay.DatasetPosition = ImageDisplay.DefaultDatasetPosition;
                        }
                    }
                }
            }

            _previousAcquisitionContext = context;
        }

        /// <summary>
        /// With View2 selected, the flags follow the views directly. Otherwise each CameraSequence
        /// entry is scanned, and only values 0 and 1 count. For example, View1 only with sequences
        /// [0] and [1, 0] marks both cameras used.
        /// </summary>
        private void CheckCameraUsed(AcquisitionParameters parameters, out bool camera1, out bool camera2)
        {
            camera1 = false;
            camera2 = false;

            if (parameters.View2)
            {
                camera1 = parameters.View1;
                camera2 = parameters.View2;
                return;
            }

            foreach (var sCameraSequence in parameters.CameraSequence)
            {
                foreach (int cameraChannel in sCameraSequence)
                {
                    if (cameraChannel == 0) camera1 = true;
                    if (cameraChannel == 1) camera2 = true;
                }
            }
        }

        /// <summary>
        /// Only the first image of an acquisition replaces the viewer's provider. Later images
        /// reuse it.
        /// </summary>
        private void CheckImageProvider(AcquisitionContext context, string format, string experimentDirectory, bool saveActive)
        {
            if (!context.IsFirstImage)
                return;

            IImageReader reader = null;
            if (saveActive)
            {
                // The reader may be null for the format; the provider is then built from the
                // buffer alone.
                reader = ImageReaderUtils.GetReader(format);
                reader?.InitializeReading(experimentDirectory);
            }

            var imageProvider = new ImageBufferAwareProvider(Buffer, reader);
            ImageViewer.ImageProvider = imageProvider;
        }

        public DeviceTaskResult Set(string cameraSettings, string storageSettings)
        {
            return InvokeTask(() => SetTask(cameraSettings, storageSettings), "Set");
        }

        /// <summary>
        /// Both names are looked up in the active lists before any property changes, so an unknown
        /// name leaves every setting as it was. The driver is programmed outside the lock.
        /// </summary>
        private string SetTask(string cameraSettings, string storageSettings)
        {
            int aoiWidth;
            int aoiHeight;
            int offsetX;
            int offsetY;

            lock (ObjectLock)
            {
                var camSettings = _activeCameraSettings.GetItem(cameraSettings);
                if (camSettings == null)
                    return "Camera settings '" + cameraSettings + "' does not exit.";

                var stoSettings = _activeStorageSettings.GetItem(storageSettings);
                if (stoSettings == null)
                    return "Storage settings '" + storageSettings + "' does not exit.";

                StoragePath = stoSettings.Path;
                StorageDirectory = stoSettings.Directory;
                StorageFile = stoSettings.File;
                StorageFormat = stoSettings.Format;
                StorageCompression = stoSettings.Compression;
                StorageProject = stoSettings.Project;
                StorageAutosave = stoSettings.Autosave;

                CurrentCameraSettings = cameraSettings;
                CurrentStorageSettings = storageSettings;

                MagFactor = camSettings.MagFactor;
                // For example, Magnification 20 and MagFactor 1.5 give 6.5 / 30 = 0.21666, rounded
                // to 0.217.
                VoxelXYSize = Math.Round(6.5 / (ObjectiveSettings.Magnification * MagFactor), 3);
                
                aoiWidth = camSettings.AOIWidth;
                aoiHeight = camSettings.AOIHeight;
                offsetX = ObjectiveSettings.OffsetX;
                offsetY = ObjectiveSettings.OffsetY;
            }

            // Uses the size from the camera entry and the offsets from the objective settings, not
            // the current AOI properties.
            var error = Driver.SetAOI(aoiWidth, aoiHeight, offsetX, offsetY);
            if (error != null)
                return error;

            // Reads the AOI back from the driver, so the properties show what the driver applied
            // rather than what was requested.
            return Update();
        }

        public DeviceTaskResult OffsetSet(int offsetX, int offsetY)
        {
            return InvokeTask(() => DeviceOffsetSet(offsetX, offsetY), "OffsetSet");
        }

        /// <summary>
        /// Keeps the current AOI size and moves only the offset. ObjectiveSettings is updated only
        /// after the driver accepts the offset, and SaveCameraOffset persists it.
        /// </summary>
        private string DeviceOffsetSet(int offsetX, int offsetY)
        {
            var error = Driver.SetAOI(AOIWidth, AOIHeight, offsetX, offsetY);
            if (error != null)
                return error;

            ObjectiveSettings.OffsetX = offsetX;
            ObjectiveSettings.OffsetY = offsetY;

            return Update();
        }
        #endregion

        #region Class AcquireStartResult

        /// <summary>
        /// One-shot handoff between the device task and the thread blocked in AcquireStart.
        /// </summary>
        private class AcquireStartResult
        {
            public ManualResetEventSlim AcquireStartFinished { get; } = new ManualResetEventSlim();

            public string Error { get; set; }
        }

        #endregion
    }
}
