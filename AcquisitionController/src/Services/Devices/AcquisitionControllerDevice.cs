/*
 * Turns named illumination and exposure presets into driver commands for image acquisition, UV
 * laser ablation and photomanipulation. Initialize loads the component, objective and user
 * settings, and LoadDependencies then links the illumination modules and the photomanipulation
 * component and passes scanner factors to them. Each public task method hands a private worker to
 * InvokeTask. The worker reads the active settings lists under ObjectLock, fills a parameter
 * object, and sends the computed commands through Driver.Acquire. The active lists point at the
 * pending lists until FreezeUserSettings replaces them with clones, and UnfreezeUserSettings
 * points them back.
 */
using AcquisitionController.Models.Settings;
using AcquisitionController.Services.Drivers;
using AcquisitionController.Services.Drivers.Models;
using AcquisitionController.Services.Devices.Models;
using AcquisitionController.Services.Devices.Models.Commands;
using MicroscopeCommon.Services.Devices;
using MicroscopeCommon.Services;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Models.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SoftwareCommon.Models.Settings;

namespace AcquisitionController.Services.Devices
{
    public class AcquisitionControllerDevice : BaseDevice<IAcquisitionControllerDriver>
    {
        /// <summary>
        /// The same names are used to load the lists in Initialize and to save them in
        /// SaveUserSettings, so saved files load back under the same keys.
        /// </summary>
        private const string IlluminationSettingsName = "IlluminationSettings";
        private const string ExposureSettingsName = "ExposureSettings";

        /// <summary>
        /// Filled by Initialize and read by nearly every member, so those members need a successful
        /// Initialize first.
        /// </summary>
        private AcquisitionControllerComponentSettings _deviceSettings;

        /// <summary>
        /// Active illumination settings is used for experiment and it has unmodifiable items.
        /// Pending illumination settings is used for adding new settings, it has modifiable items.
        /// </summary>
        private AcquisitionControllerDeviceObjectiveSettings _objectiveSettings;
        /// <summary>
        /// Until FreezeUserSettings runs, this is the same instance as the pending list. The
        /// acquisition and photomanipulation workers read only the active list.
        /// </summary>
        private UserSettingsList<IlluminationUserSettings> _activeIlluminationSettings;
        /// <summary>
        /// Exposed through IlluminationSettings for editing and filled by Initialize. Being
        /// readonly, the instance handed out never changes, even across freeze and unfreeze.
        /// </summary>
        private readonly UserSettingsList<IlluminationUserSettings> _pendingIlluminationSettings;
        private UserSettingsList<ExposureUserSettings> _activeExposureSettings;
        private readonly UserSettingsList<ExposureUserSettings> _pendingExposureSettings;

        /// <summary>
        /// Starting with active equal to pending means HasPendingChanges compares one list with
        /// itself and reports false, and tasks see edits straight away until a freeze happens.
        /// </summary>
        public AcquisitionControllerDevice()
        {
            _pendingIlluminationSettings = new UserSettingsList<IlluminationUserSettings>("Illumination");
            _pendingIlluminationSettings.SetOwner(this);
            _activeIlluminationSettings = _pendingIlluminationSettings;

            _pendingExposureSettings = new UserSettingsList<ExposureUserSettings>("Exposure");
            _pendingExposureSettings.SetOwner(this);
            _activeExposureSettings = _pendingExposureSettings;
        }

        /// <summary>
        /// These three are set only by LoadDependencies and may be null. The ILM_1 acquisition path
        /// copes with missing modules. The ILM_2 path and photomanipulation read them without a
        /// check, so they need them set.
        /// </summary>
        private IlluminationModule.Services.Devices.IlluminationModuleDevice _illuminationModuleDevice1;
        private IlluminationModule.Services.Devices.IlluminationModuleDevice _illuminationModuleDevice2;
        private Photomanipulation.PhotomanipulationComponent _photomanipulationComponent;

        protected override ReadOnlyCollection<Type> DriversType
        {
            get
            {
                return new List<Type>()
                {
                    typeof(RTC1AcquisitionControllerDriver),
                    typeof(SoftwareAcquisitionControllerDriver)
                }.AsReadOnly();
            }
        }

        /// <summary>
        /// Needs Initialize to have loaded _deviceSettings before the first read.
        /// </summary>
        public ReadOnlyCollection<string> IlluminationNames
        {
            get
            {
                return _deviceSettings.IlluminNames.AsReadOnly();
            }
        }

        /// <summary>
        /// Builds a new read-only wrapper on each call around the settings dictionary itself. Later
        /// changes to that dictionary therefore show through the wrapper.
        /// </summary>
        public ReadOnlyDictionary<string, string> IlluminationLabels
        {
            get
            {
                return new ReadOnlyDictionary<string, string>(_deviceSettings.IlluminLabels);
            }
        }

        /// <summary>
        /// Returns the editable pending list. Edits reach acquisitions only while the settings are
        /// unfrozen, because only then does the active list alias it.
        /// </summary>
        public UserSettingsList<IlluminationUserSettings> IlluminationSettings
        {
            get
            {
                return _pendingIlluminationSettings;
            }
        }

        public UserSettingsList<ExposureUserSettings> ExposureSettings
        {
            get
            {
                return _pendingExposureSettings;
            }
        }

        /// <summary>
        /// Adds the acquire and UV ablation command types to whatever the base device already
        /// lists.
        /// </summary>
        public override ReadOnlyCollection<Type> CommandsType
        {
            get
            {
                return base.CommandsType.Concat(new List<Type>()
                {
                    typeof(AcquireCommand),
                    typeof(LaserAblateUVCommand),
                }).ToList().AsReadOnly();
            }
        }

        /// <summary>
        /// Reports true once either pending list's ModifiedVersion differs from its active
        /// counterpart. While unfrozen both fields hold the same object, so this is false.
        /// </summary>
        public override bool HasPendingChanges
        {
            get
            {
                lock (ObjectLock)
                {
                    if (_pendingIlluminationSettings.ModifiedVersion != _activeIlluminationSettings.ModifiedVersion)
                    {
                        return true;
                    }
                    if (_pendingExposureSettings.ModifiedVersion != _activeExposureSettings.ModifiedVersion)
                    {
                        return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Read only by the ILM_2 branch of AcquireTask, where it is copied into the parameters at
        /// the moment of acquisition.
        /// </summary>
        public bool PulsedIlluminationEnabled { set; get; }

        /// <summary>
        /// Returns null on success or an error message. The steps stop at the first failure, so
        /// later settings stay unloaded when an earlier one fails.
        /// </summary>
        public override string Initialize(string name, MicroscopeAppServices services)
        {
            string ret = base.Initialize(name, services);
            if (ret != null)
            {
                return ret;
            }

            ret = services.SettingsManager.LoadComponentSettings(name, out _deviceSettings);
            if (ret != null)
            {
                return "Settings are not valid. " + ret;
            }

            // AcquireTask runs the ILM_1 branch for "ILM_1" and treats every other model as ILM_2.
            // This check keeps that else branch limited to "ILM_2".
            if (_deviceSettings.MicroscopeModel != "ILM_1" && _deviceSettings.MicroscopeModel != "ILM_2")
            {
                return "Settings file of acquisition controller is not valid. MicroscopeModel must be ILM_1 or ILM_2";
            }

            ret = services.SettingsManager.LoadObjectiveSettings(name, out _objectiveSettings, false);
            if (ret != null)
            {
                return "Objective settings are not valid. " + ret;
            }

            ret = services.SettingsManager.LoadUserSettingsList<IlluminationUserSettings>(name, IlluminationSettingsName, _pendingIlluminationSettings, false);
            if (ret != null)
            {
                return "Illumination settings are not valid. " + ret;
            }

            ret = services.SettingsManager.LoadUserSettingsList<ExposureUserSettings>(name, ExposureSettingsName, _pendingExposureSettings, false);
            if (ret != null)
            {
                return "Exposure settings are not valid. " + ret;
            }

            return null;
        }

        /// <summary>
        /// Must run after Initialize because it reads scanner factors from _deviceSettings. The
        /// null-conditional calls let either illumination module or the photomanipulation component
        /// be absent.
        /// </summary>
        public void LoadDependencies(IlluminationModule.Services.Devices.IlluminationModuleDevice illuminationModuleDevice1, IlluminationModule.Services.Devices.IlluminationModuleDevice illuminationModuleDevice2, Photomanipulation.PhotomanipulationComponent photomanipulationComponent)
        {
            _illuminationModuleDevice1 = illuminationModuleDevice1;
            _illuminationModuleDevice2 = illuminationModuleDevice2;
            _photomanipulationComponent = photomanipulationComponent;

            _illuminationModuleDevice1?.SetScannerFactor(_deviceSettings.Scanner1Factor, _deviceSettings.Scanner2Factor, _deviceSettings.Scanner3Factor, _deviceSettings.Scanner4Factor);
            _illuminationModuleDevice2?.SetScannerFactor(_deviceSettings.Scanner1Factor, _deviceSettings.Scanner2Factor, _deviceSettings.Scanner3Factor, _deviceSettings.Scanner4Factor);
            _photomanipulationComponent?.SetScannerFactor(_deviceSettings.PhotomanScannerFactor);
        }

        /// <summary>
        /// Saves the active lists: the frozen clones after FreezeUserSettings, otherwise the
        /// pending lists themselves. The lock keeps a freeze or unfreeze from swapping them
        /// mid-save, and an illumination save error returns before exposure is written.
        /// </summary>
        public override string SaveUserSettings(string directory)
        {
            lock (ObjectLock)
            {
                string ret = Services.SettingsManager.SaveSettings(directory, Name, IlluminationSettingsName, _activeIlluminationSettings);
                if (ret != null)
                {
                    return ret;
                }

                ret = Services.SettingsManager.SaveSettings(directory, Name, ExposureSettingsName, _activeExposureSettings);
                if (ret != null)
                {
                    return ret;
                }
            }

            return null;
        }

        /// <summary>
        /// Snapshots the pending lists so a running experiment keeps fixed presets while users go
        /// on editing. HasPendingChanges can then spot the divergence by comparing ModifiedVersion.
        /// </summary>
        public override void FreezeUserSettings()
        {
            lock (ObjectLock)
            {
                _activeIlluminationSettings = (UserSettingsList<IlluminationUserSettings>)_pendingIlluminationSettings.Clone();
                _activeIlluminationSettings.SetOwner(this);

                _activeExposureSettings = (UserSettingsList<ExposureUserSettings>)_pendingExposureSettings.Clone();
                _activeExposureSettings.SetOwner(this);
            }
        }

        /// <summary>
        /// Drops the snapshots and aliases pending again, so edits apply at once and
        /// HasPendingChanges returns to false.
        /// </summary>
        public override void UnfreezeUserSettings()
        {
            lock (ObjectLock)
            {
                _activeExposureSettings = _pendingExposureSettings;
                _activeIlluminationSettings = _pendingIlluminationSettings;
            }
        }

        /// <summary>
        /// exposureTime [ms] and scanRange replace the exposure preset's values when given (a snap's overrides).
        /// </summary>
        public DeviceTaskResult Acquire(string illuminationSettings, string exposureSettings, bool camera1, bool camera2, bool? illumination1 = null, bool? illumination2 = null, int? exposureTime = null, int? scanRange = null)
        {
            return InvokeTask(() => AcquireTask(illuminationSettings, exposureSettings, camera1, camera2, illumination1, illumination2, exposureTime, scanRange));
        }

        /// <summary>
        /// Each nullable argument overrides its preset value when given. For example, exposureTime
        /// 50 replaces the preset's ExposureTime, while null keeps it. Unknown preset names return
        /// an error string before any command is sent.
        /// </summary>
        private string AcquireTask(string illuminationSettings, string exposureSettings, bool camera1, bool camera2, bool? illumination1 = null, bool? illumination2 = null, int? exposureTime = null, int? scanRange = null)
        {
            AcquisitionCommand acquireCommand;
            lock (ObjectLock)
            {
                // illumination settings
                var illumin = _activeIlluminationSettings.GetItem(illuminationSettings);
                // GetItem yields null for an unknown name, which becomes the error message here.
                if (illumin == null)
                {
                    return "Illumination settings '" + illuminationSettings + "' does not exit.";
                }

                // exposure settings
                var exposure = _activeExposureSettings.GetItem(exposureSettings);
                if (exposure == null)
                {
                    return "Exposure settings '" + exposureSettings + "' does not exit.";
                }

                // Only "ILM_1" takes this branch. Any other model, which Initialize limits to
                // "ILM_2", builds ILM2 parameters and also sends a readout command.
                if (_deviceSettings.MicroscopeModel == "ILM_1")
                {
                    // acquisition settings
                    var acquisitionParameters = new AcquisitionParameters()
                    {
                        ExposureTime = exposureTime ?? exposure.ExposureTime,
                        ScanNumber = exposure.Scans,
                        ScanRange = scanRange ?? exposure.Range,
                        Camera1Enabled = camera1,
                        Camera2Enabled = camera2,
                        DelayBefore = _deviceSettings.CameraReadoutTime,
                        DelayAfter = _deviceSettings.CameraReadoutTime,
                    };

                    // illumination enable
                    if (illumination1 == null)
                    {
                        // When the caller passes no value, the preset decides. For example,
                        // illumination1 false switches the beam off even if the preset has
                        // Illumination1 true.
                        acquisitionParameters.Illumin1Enable = exposure.Illumination1;
                    }
                    else
                    {
                        acquisitionParameters.Illumin1Enable = illumination1.Value;
                    }

                    if (illumination2 == null)
                    {
                        acquisitionParameters.Illumin2Enable = exposure.Illumination2;
                    }
                    else
                    {
                        acquisitionParameters.Illumin2Enable = illumination2.Value;
                    }

                    // illumination1
                    if (_illuminationModuleDevice1 != null)
                    {
                        // The preset offset is shifted by the module's current X translation. For
                        // example, Offset1 2.0 plus translation 0.5 gives 2.5.
                        acquisitionParameters.Illumin1Offset = exposure.Offset1 + _illuminationModuleDevice1.CurrentTranslationX;
                        acquisitionParameters.Illumin1Rotation = _illuminationModuleDevice1.CurrentRotationX;
                        acquisitionParameters.Illumin1Scanner1Offset = _illuminationModuleDevice1.CurrentScanner1Offset;
                        acquisitionParameters.Illumin1Scanner2Offset = _illuminationModuleDevice1.CurrentScanner2Offset;
                    }
                    else
                    {
                        // With no module linked, only the preset offset is used, and rotation and
                        // scanner offsets are zero.
                        acquisitionParameters.Illumin1Offset = exposure.Offset1;
                        acquisitionParameters.Illumin1Rotation = 0;
                        acquisitionParameters.Illumin1Scanner1Offset = 0;
                        acquisitionParameters.Illumin1Scanner2Offset = 0;
                    }

                    // illumination2
                    if (_illuminationModuleDevice2 != null)
                    {
                        acquisitionParameters.Illumin2Offset = exposure.Offset2 + _illuminationModuleDevice2.CurrentTranslationX;
                        acquisitionParameters.Illumin2Rotation = _illuminationModuleDevice2.CurrentRotationX;
                        acquisitionParameters.Illumin2Scanner1Offset = _illuminationModuleDevice2.CurrentScanner1Offset;
                        acquisitionParameters.Illumin2Scanner2Offset = _illuminationModuleDevice2.CurrentScanner2Offset;
                    }
                    else
                    {
                        acquisitionParameters.Illumin2Offset = exposure.Offset2;
                        acquisitionParameters.Illumin2Rotation = 0;
                        acquisitionParameters.Illumin2Scanner1Offset = 0;
                        acquisitionParameters.Illumin2Scanner2Offset = 0;
                    }

                    // The intensities dictionary is copied, so later edits to the preset cannot
                    // alter these parameters.
                    acquisitionParameters.IlluminIntensities = new Dictionary<string, double>(illumin.IlluminIntensities);

                    // create acquisition command
                    acquireCommand = acquisitionParameters.CalculateAcquisitionCommand(Driver, _deviceSettings);
                }
                else
                {
                    // acquisition settings
                    AcquisitionParametersILM2 acquisitionParameters = new AcquisitionParametersILM2()
                    {
                        ScanRange = scanRange ?? exposure.Range,
                        ExposureTime = exposureTime ?? exposure.ExposureTime,
                        Camera1Enabled = camera1,
                        Camera2Enabled = camera2,
                        IlluminIntensities = new Dictionary<string, double>(illumin.IlluminIntensities),
                    };

                    // illumination enable
                    acquisitionParameters.Illumin1Enable = illumination1 == null ? exposure.Illumination1 : illumination1.Value;

                    // illumination1
                    acquisitionParameters.Illumin1TranslationX = _illuminationModuleDevice1.CurrentTranslationX;
                    // This branch reads module 1 unconditionally, so ILM_2 acquisition needs
                    // LoadDependencies to have supplied it.
                    acquisitionParameters.Illumin1RotationX = _illuminationModuleDevice1.CurrentRotationX;
                    acquisitionParameters.Illumin1TranslationZ = _illuminationModuleDevice1.CurrentTranslationZ;
                    acquisitionParameters.Illumin1RotationZ = _illuminationModuleDevice1.CurrentRotationZ;
                    acquisitionParameters.Illumin1Scanner1Offset = _illuminationModuleDevice1.CurrentScanner1Offset;
                    acquisitionParameters.Illumin1Scanner2Offset = _illuminationModuleDevice1.CurrentScanner2Offset;
                    acquisitionParameters.Illumin1Scanner3Offset = _illuminationModuleDevice1.CurrentScanner3Offset;
                    acquisitionParameters.Illumin1Scanner4Offset = _illuminationModuleDevice1.CurrentScanner4Offset;

                    // illumination2
                    acquisitionParameters.Illumin2Enable = illumination2 == null ? exposure.Illumination2 : illumination2.Value;

                    // Module 2 is likewise read without a null check.
                    acquisitionParameters.Illumin2TranslationX = _illuminationModuleDevice2.CurrentTranslationX;
                    acquisitionParameters.Illumin2RotationX = _illuminationModuleDevice2.CurrentRotationX;
                    acquisitionParameters.Illumin2TranslationZ = _illuminationModuleDevice2.CurrentTranslationZ;
                    acquisitionParameters.Illumin2RotationZ = _illuminationModuleDevice2.CurrentRotationZ;
                    acquisitionParameters.Illumin2Scanner1Offset = _illuminationModuleDevice2.CurrentScanner1Offset;
                    acquisitionParameters.Illumin2Scanner2Offset = _illuminationModuleDevice2.CurrentScanner2Offset;
                    acquisitionParameters.Illumin2Scanner3Offset = _illuminationModuleDevice2.CurrentScanner3Offset;
                    acquisitionParameters.Illumin2Scanner4Offset = _illuminationModuleDevice2.CurrentScanner4Offset;

                    // pulsed illumination 
                    acquisitionParameters.PulsedIlluminationEnabled = PulsedIlluminationEnabled;

                    // The readout command is computed and sent before the acquisition command.
                    // Only the acquisition command's result becomes the task result.
                    var readoutCommand = acquisitionParameters.CalculateReadoutCommand(Driver, _deviceSettings, _objectiveSettings);
                    Driver.Acquire(readoutCommand);

                    acquireCommand = acquisitionParameters.CalculateAcquisitionCommand(Driver, _deviceSettings, _objectiveSettings);
                }
            }

            // Sent after the lock is released, so ObjectLock is not held while the driver runs the
            // acquisition.
            return Driver.Acquire(acquireCommand);
        }

        public DeviceTaskResult LaserAblateUV(int pulseCount)
        {
            return InvokeTask(() => LaserAblateUVTask(pulseCount));
        }

        /// <summary>
        /// Uses a default AcquisitionParameters and only the pulse count. No presets are read, so
        /// no lock is taken.
        /// </summary>
        private string LaserAblateUVTask(int pulseCount)
        {
            AcquisitionParameters acquisitionParameters = new AcquisitionParameters();

            var acquireCommand = acquisitionParameters.CalculateLaserAblationUVCommand(Driver, _deviceSettings, pulseCount);
            return Driver.Acquire(acquireCommand);
        }

        public DeviceTaskResult Photomanipulate(string illuminationSettings, Photomanipulation.Models.Settings.RegionUserSettings regionSettings, bool illuminationInternal, double illuminationIntensityExternal)
        {
            return InvokeTask(() => DevicePhotomanipulate(illuminationSettings, regionSettings, illuminationInternal, illuminationIntensityExternal));
        }

        /// <summary>
        /// Internal illumination needs a preset name and uses its intensities. External
        /// illumination uses the given intensity instead and skips the preset lookup.
        /// </summary>
        private string DevicePhotomanipulate(string illuminationSettings, Photomanipulation.Models.Settings.RegionUserSettings regionSettings, bool illuminationInternal, double illuminationIntensityExternal)
        {
            IlluminationUserSettings illumin = null;
            if (illuminationInternal)
            {
                if (string.IsNullOrEmpty(illuminationSettings))
                {
                    return "Illumination settings is not selected.";
                }

                // Only the lookup is locked. The returned item is then used after the lock is
                // released.
                lock (ObjectLock)
                {
                    // illumination settings
                    illumin = _activeIlluminationSettings.GetItem(illuminationSettings);
                }
                if (illumin == null)
                {
                    return "Illumination settings '" + illuminationSettings + "' does not exit.";
                }
            }

            AcquisitionParametersILM2 acquisitionParameters = new AcquisitionParametersILM2
            {
                PhotomanInternal = illuminationInternal
            };
            if (illuminationInternal)
            {
                // The dictionary is copied so preset edits made during the run do not reach the
                // parameters.
                acquisitionParameters.PhotomanIntensities = new Dictionary<string, double>(illumin.IlluminIntensities);
            }
            else
            {
                acquisitionParameters.PhotomanIntensityExternal = illuminationIntensityExternal;
            }

            int repetitions;
            // The region values are copied under the region's own lock, so all six form one
            // consistent snapshot.
            lock (regionSettings.ObjectLock)
            {
                acquisitionParameters.PhotomanExposureTime = regionSettings.ExposureTime;
                acquisitionParameters.PhotomanRegionType = regionSettings.Type;
                acquisitionParameters.PhotomanWidth = regionSettings.Width;
                acquisitionParameters.PhotomanHeight = regionSettings.Height;
                acquisitionParameters.PhotomanRotation = regionSettings.Rotation;
                repetitions = regionSettings.Repetitions;
            }

            Photomanipulation.Models.OffsetsBase offsetsBase;
            double offsetX;
            double offsetY;
            // Reads the offsets for the chosen illumination path in one locked step. This needs
            // _photomanipulationComponent set by LoadDependencies.
            lock (_photomanipulationComponent.ObjectLock)
            {
                offsetsBase = illuminationInternal ? _photomanipulationComponent.OffsetsBaseInternal : _photomanipulationComponent.OffsetsBaseExternal;
                offsetX = illuminationInternal ? _photomanipulationComponent.OffsetInternalX : _photomanipulationComponent.OffsetExternalX;
                offsetY = illuminationInternal ? _photomanipulationComponent.OffsetInternalY : _photomanipulationComponent.OffsetExternalY;
            }

            // The Y offset scales into scanner 1 and the X offset into scanner 2 with opposite
            // sign. For example, base 1.0, offsets 2 and factor 0.1 give scanner 1 = 1.2 and
            // scanner 2 = 0.8.
            acquisitionParameters.PhotomanScanner1Offset = offsetsBase.Scanner1Offset + (offsetY * _deviceSettings.PhotomanScannerFactor);
            acquisitionParameters.PhotomanScanner2Offset = offsetsBase.Scanner2Offset - (offsetX * _deviceSettings.PhotomanScannerFactor);
            acquisitionParameters.PhotomanScanner3Offset = offsetsBase.Scanner3Offset;
            acquisitionParameters.PhotomanScanner4Offset = offsetsBase.Scanner4Offset;

            // start command
            var startCommand = acquisitionParameters.CalculatePhotomanStartCommand(Driver, _deviceSettings);
            // If the start command fails, no repetitions run, but the stop command is still sent.
            var errorMessage = Driver.Acquire(startCommand);
            // execute
            if (errorMessage == null)
            {
                // one command for each set of the repetition
                var photomanipulateCommand = acquisitionParameters.CalculatePhotomanipulateCommand(Driver, _deviceSettings);
                // The same command is sent once per repetition, stopping at the first error. A
                // count of zero or less sends none.
                for (var i = 0; i < repetitions; i++)
                {
                    errorMessage = Driver.Acquire(photomanipulateCommand);
                    if (errorMessage != null)
                    {
                        break;
                    }
                }
            }

            // stop command
            var stopCommand = acquisitionParameters.CalculatePhotomanStopCommand(Driver, _deviceSettings);
            // The stop command is sent whatever happened before. An earlier error takes precedence
            // over a stop error in the returned message.
            var stopErrorMessage = Driver.Acquire(stopCommand);
            if (errorMessage != null)
            {
                return errorMessage;
            }
            if (stopErrorMessage != null)
            {
                return stopErrorMessage;
            }

            return null;
        }
    }
}
