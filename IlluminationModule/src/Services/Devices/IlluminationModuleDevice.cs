/*
 * Drives an illumination module through one of two driver types. It combines a named illumination
 * settings entry, an optional named position alignment and the current objective's offsets into
 * one driver Set call, and records the results in observable Current properties. Initialize must
 * run first, because it loads the component, objective and user settings and the base offset table
 * that every other member reads. User settings exist twice: pending objects are edited live, and
 * active references point at the same objects until FreezeUserSettings swaps in clones. Set,
 * descriptions and saving read the active side; shared state is guarded by ObjectLock, and the
 * driver is called outside it.
 */
using IlluminationModule.Models;
using IlluminationModule.Models.Settings;
using IlluminationModule.Services.Devices.Models.Commands;
using IlluminationModule.Services.Devices.Models.Settings;
using IlluminationModule.Services.Drivers;
using MicroscopeCommon.Models.Commands.Executors;
using MicroscopeCommon.Models.Settings;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Devices;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Settings.UserSettings;
using StageXYZ.Services.Devices;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using IIlluminationModuleDriver = IlluminationModule.Services.Drivers.IIlluminationModuleDriver;

namespace IlluminationModule.Services.Devices
{
    public class IlluminationModuleDevice : BaseDevice<IIlluminationModuleDriver>, ISettableDevice, ICommandExecutor, IUserSettingsOwner
    {
        #region Fields

        /// <summary>
        /// Each name is used both to load a user settings store in Initialize and to save it in
        /// SaveUserSettings, so loading and saving stay paired through the same constant.
        /// </summary>
        private const string DeviceUserSettingsName = "DeviceSettings";
        private const string IlluminationSettingsName = "IlluminationSettings";
        private const string PositionAlignmentSettingsName = "PositionAlignmentSettings";

        /// <summary>
        /// Pending is the object edited live; active is the same reference unless settings are
        /// frozen, when it is a clone. Pending stays null until Initialize loads it.
        /// </summary>
        private IlluminationModuleDeviceUserSettings _activeDeviceUserSettings;
        private IlluminationModuleDeviceUserSettings _pendingDeviceUserSettings;

        /// <summary>
        /// Same pending/active pairing as the device user settings. The pending lists are created
        /// once in the constructor and filled in place by Initialize, so their references never
        /// change.
        /// </summary>
        private UserSettingsList<IlluminationUserSettings> _activeIlluminationUserSettings;
        private readonly UserSettingsList<IlluminationUserSettings> _pendingIlluminationUserSettings;

        private UserSettingsList<PositionAlignmentUserSettings> _activePositionAlignmentUserSettings;
        private readonly SynchronizedUserSettingsList<PositionAlignmentUserSettings> _pendingPositionAlignmentUserSettings;

        /// <summary>
        /// Base scanner offsets keyed by branch number; SetOffsetsBase replaces the whole
        /// dictionary and SetTask reads it.
        /// </summary>
        private Dictionary<int, OffsetsBase> _offsetsBase;

        private string _currentIllumination;
        private string _currentPosition;
        private int _currentBranch;
        private double _currentTranslationX;
        private double _currentRotationX;
        private double _currentTranslationY;
        private double _currentTranslationZ;
        private double _currentTranslationZUser;
        private double _currentRotationZ;
        private double _currentScanner1Offset;
        private double _currentScanner2Offset;
        private double _currentScanner3Offset;
        private double _currentScanner4Offset;
        /// <summary>
        /// Null until SetScannerFactor is first called; nothing else in this class sets them.
        /// </summary>
        private double? _scanner1Factor;
        private double? _scanner2Factor;
        private double? _scanner3Factor;
        private double? _scanner4Factor;

        #endregion
        #region Constructors

        /// <summary>
        /// Active starts as the same instance as pending, which is the unfrozen state.
        /// </summary>
        public IlluminationModuleDevice()
        {
            _pendingIlluminationUserSettings = new UserSettingsList<IlluminationUserSettings>("Illumination");
            _pendingIlluminationUserSettings.SetOwner(this);
            _activeIlluminationUserSettings = _pendingIlluminationUserSettings;

            _pendingPositionAlignmentUserSettings = new SynchronizedUserSettingsList<PositionAlignmentUserSettings>("Position");
            _pendingPositionAlignmentUserSettings.SetOwner(this);
            _activePositionAlignmentUserSettings = _pendingPositionAlignmentUserSettings;
        }

        #endregion
        #region Properties

        /// <summary>
        /// The two driver types this device can be built with.
        /// </summary>
        protected override ReadOnlyCollection<Type> DriversType { get {
                return (new List<Type>() {
                    typeof(LS1LiveIlluminationModuleDriver),
                    typeof(SoftwareIlluminationModuleDriver)
                }).AsReadOnly(); } }

        public IlluminationModuleComponentSettings DeviceSettings { get; private set; }
        public IlluminationModuleDeviceObjectiveSettings ObjectiveSettings { get; private set; }
        /// <summary>
        /// Exposes the pending lists, so commands edit the live objects and never a frozen
        /// snapshot.
        /// </summary>
        public UserSettingsList<IlluminationUserSettings> IlluminationSettings { get { return _pendingIlluminationUserSettings; } }
        public SynchronizedUserSettingsList<PositionAlignmentUserSettings> PositionAlignmentSettings { get { return _pendingPositionAlignmentUserSettings; } }
        /// <summary>
        /// Only the illumination list is exposed through the generic settings interface.
        /// </summary>
        public IUserSettingsList<UserSettingsItem> Settings { get { return IlluminationSettings; } }

        /// <summary>
        /// These forward to DeviceSettings, which stays null until Initialize loads it.
        /// </summary>
        public SetMode SetMode { get { return DeviceSettings.SetMode; } }
        public string SetLabel { get { return DeviceSettings.SetLabel; } }
        public string SetLinkedDevice { get { return DeviceSettings.SetLinkedDevice; } }

        /// <summary>
        /// The base device commands plus the seven commands this device handles.
        /// </summary>
        public override ReadOnlyCollection<Type> CommandsType { get {
                return Enumerable.Concat(base.CommandsType, new List<Type>() {
                    typeof(CurrentIlluminationGetCommand),
                    typeof(IlluminationGetCommand),
                    typeof(IlluminationSetCommand),
                    typeof(OffsetBaseGetCommand),
                    typeof(OffsetsBaseSetCommand),
                    typeof(PositionAlignmentGetCommand),
                    typeof(PositionAlignmentSetCommand)
                }).ToList().AsReadOnly(); } }

        /// <summary>
        /// Compares each pending store's ModifiedVersion with its active counterpart. While
        /// unfrozen both sides are the same object, so this is false; after a freeze the clones
        /// keep the versions they had when they were taken. Needs Initialize to have loaded the
        /// device user settings.
        /// </summary>
        public override bool HasPendingChanges
        {
            get
            {
                lock (ObjectLock)
                {
                    if (_pendingDeviceUserSettings.ModifiedVersion != _activeDeviceUserSettings.ModifiedVersion)
                        return true;
                    if (_pendingIlluminationUserSettings.ModifiedVersion != _activeIlluminationUserSettings.ModifiedVersion)
                        return true;
                    if (_pendingPositionAlignmentUserSettings.ModifiedVersion != _activePositionAlignmentUserSettings.ModifiedVersion)
                        return true;
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns a new list, so callers can enumerate it without holding the lock.
        /// </summary>
        public List<OffsetsBase> OffsetsBase { get { lock (ObjectLock) { return _offsetsBase.Values.ToList(); } } }

        /// <summary>
        /// Name of the last successfully applied settings; null after a failed Set or a disconnect.
        /// </summary>
        public string CurrentIllumination { get { return GetProperty(ref _currentIllumination); } private set { SetProperty(ref _currentIllumination, value); } }
        /// <summary>
        /// Set only when an enabled position alignment was used by the last successful Set.
        /// </summary>
        public string CurrentPosition { get { return GetProperty(ref _currentPosition); } private set { SetProperty(ref _currentPosition, value); } }
        public int CurrentBranch { get { return GetProperty(ref _currentBranch); } private set { SetProperty(ref _currentBranch, value); } }
        public double CurrentTranslationX { get { return GetProperty(ref _currentTranslationX); } private set { SetProperty(ref _currentTranslationX, value); } }
        public double CurrentRotationX { get { return GetProperty(ref _currentRotationX); } private set { SetProperty(ref _currentRotationX, value); } }
        public double CurrentTranslationY { get { return GetProperty(ref _currentTranslationY); } private set { SetProperty(ref _currentTranslationY, value); } }
        /// <summary>
        /// Includes the objective's Z offset; CurrentTranslationZUser holds the same value before
        /// that offset was added.
        /// </summary>
        public double CurrentTranslationZ { get { return GetProperty(ref _currentTranslationZ); } private set { SetProperty(ref _currentTranslationZ, value); } }
        public double CurrentTranslationZUser { get { return GetProperty(ref _currentTranslationZUser); } private set { SetProperty(ref _currentTranslationZUser, value); } }
        public double CurrentRotationZ { get { return GetProperty(ref _currentRotationZ); } private set { SetProperty(ref _currentRotationZ, value); } }
        public double CurrentScanner1Offset { get { return GetProperty(ref _currentScanner1Offset); } private set { SetProperty(ref _currentScanner1Offset, value); } }
        public double CurrentScanner2Offset { get { return GetProperty(ref _currentScanner2Offset); } private set { SetProperty(ref _currentScanner2Offset, value); } }
        public double CurrentScanner3Offset { get { return GetProperty(ref _currentScanner3Offset); } private set { SetProperty(ref _currentScanner3Offset, value); } }
        public double CurrentScanner4Offset { get { return GetProperty(ref _currentScanner4Offset); } private set { SetProperty(ref _currentScanner4Offset, value); } }
        public double? Scanner1Factor { get { return GetProperty(ref _scanner1Factor); } private set { SetProperty(ref _scanner1Factor, value); } }
        public double? Scanner2Factor { get { return GetProperty(ref _scanner2Factor); } private set { SetProperty(ref _scanner2Factor, value); } }
        public double? Scanner3Factor { get { return GetProperty(ref _scanner3Factor); } private set { SetProperty(ref _scanner3Factor, value); } }
        public double? Scanner4Factor { get { return GetProperty(ref _scanner4Factor); } private set { SetProperty(ref _scanner4Factor, value); } }

        #endregion
        #region Methods
        #region Initialization methods

        /// <summary>
        /// Each step returns the first error, prefixed with what failed, and null on success. Later
        /// steps are skipped after an error, which leaves the device partly initialized. The base
        /// offsets are taken from the component settings here, before any Set, because SetTask
        /// reads them.
        /// </summary>
        public override string Initialize(string name, MicroscopeAppServices services)
        {
            var error = base.Initialize(name, services);
            if (error != null)
                return error;

            error = services.SettingsManager.LoadComponentSettings<IlluminationModuleComponentSettings>(name, out var settings);
            if (error != null)
                return "Settings are not valid. " + error;
            DeviceSettings = settings;

            error = DeviceSettings.ValidateSettings();
            if (error != null)
                return "Settings are not valid. " + error;

            error = SetOffsetsBase(DeviceSettings.OffsetsBase);
            if (error != null)
                return "Settings are not valid: " + error;

            error = services.SettingsManager.LoadObjectiveSettings(name, out IlluminationModuleDeviceObjectiveSettings objectiveSettings);
            if (error != null)
                return "Objective settings are not valid. " + error;
            ObjectiveSettings = objectiveSettings;

            // Loaded as a new object, so its owner and the active reference have to be set after
            // loading.
            error = services.SettingsManager.LoadUserSettings(name, DeviceUserSettingsName, out _pendingDeviceUserSettings);
            if (error != null)
                return "User settings are not valid. " + error;
            _pendingDeviceUserSettings.SetOwner(this);
            _activeDeviceUserSettings = _pendingDeviceUserSettings;

            // Fills the list created in the constructor in place.
            error = services.SettingsManager.LoadUserSettingsList(name, IlluminationSettingsName, _pendingIlluminationUserSettings);
            if (error != null)
                return "Illumination settings are not valid. " + error;

            error = services.SettingsManager.LoadUserSettingsList(name, PositionAlignmentSettingsName, _pendingPositionAlignmentUserSettings, true);
            if (error != null)
                return "Position alignment settings are not valid. " + error;

            return null;
        }

        /// <summary>
        /// Links the position alignment list's SourceList to the stage's position settings. With
        /// null, the list keeps whatever SourceList it already had.
        /// </summary>
        public void LoadDependencies(StageXYZDevice stageXYZDevice)
        {
            if (stageXYZDevice != null)
                _pendingPositionAlignmentUserSettings.SourceList = stageXYZDevice.PositionSettings;
        }

        /// <summary>
        /// Writes the active side, so during a freeze the snapshot taken at freeze time is saved
        /// and later edits are not. Stops at the first failing store, and stores written before it
        /// stay written.
        /// </summary>
        public override string SaveUserSettings(string directory)
        {
            lock (ObjectLock)
            {
                var error = Services.SettingsManager.SaveSettings(directory, Name, DeviceUserSettingsName, _activeDeviceUserSettings);
                if (error != null)
                    return error;

                error = Services.SettingsManager.SaveSettings(directory, Name, IlluminationSettingsName, _activeIlluminationUserSettings);
                if (error != null)
                    return error;

                error = Services.SettingsManager.SaveSettings(directory, Name, PositionAlignmentSettingsName, _activePositionAlignmentUserSettings);
                if (error != null)
                    return error;
            }
            return null;
        }

        /// <summary>
        /// Clones cut the link to the pending objects, so edits made after this point do not reach
        /// Set or saving until UnfreezeUserSettings.
        /// </summary>
        public override void FreezeUserSettings()
        {
            lock (ObjectLock)
            {
                _activeDeviceUserSettings = (IlluminationModuleDeviceUserSettings)_pendingDeviceUserSettings.Clone();
                _activeIlluminationUserSettings = (UserSettingsList<IlluminationUserSettings>)_pendingIlluminationUserSettings.Clone();
                _activePositionAlignmentUserSettings = (UserSettingsList<PositionAlignmentUserSettings>)_pendingPositionAlignmentUserSettings.Clone();
            }
        }

        /// <summary>
        /// Points active back at the live pending objects and drops the snapshots, so edits made
        /// during the freeze take effect at once.
        /// </summary>
        public override void UnfreezeUserSettings()
        {
            lock (ObjectLock)
            {
                _activeDeviceUserSettings = _pendingDeviceUserSettings;
                _activeIlluminationUserSettings = _pendingIlluminationUserSettings;
                _activePositionAlignmentUserSettings = _pendingPositionAlignmentUserSettings;
            }
        }

        #endregion
        #region IlluminationModule methods

        /// <summary>
        /// Builds a one-line summary of a named entry from the active settings. The 0.# format
        /// keeps at most one decimal: 12.34 gives 12.3 and 5.0 gives 5. Translation Y appears only
        /// when ShowTranslationY is set. For an unknown name the description stays empty and an
        /// error is returned.
        /// </summary>
        public string GetSettingsDescription(string settings, out string description)
        {
            description = "";
            IlluminationUserSettings illuminationSettings;
            lock (ObjectLock)
            {
                illuminationSettings = _activeIlluminationUserSettings.GetItem(settings);
            }
            if (illuminationSettings == null)
                return "Illumination settings '" + settings + "' does not exit.";

            description = $"transl. X: {illuminationSettings.TranslationX:0.#}µm";
            description += $", rot. X: {illuminationSettings.RotationX:0.#}deg";
            if (DeviceSettings.ShowTranslationY)
                description += $", transl. Y: {illuminationSettings.TranslationY:0.#}µm";
            description += $", transl. Z: {illuminationSettings.TranslationZ:0.#}µm";
            description += $", rot. Z: {illuminationSettings.RotationZ:0.#}deg";

            return null;
        }

        /// <summary>
        /// The factors are only stored here; SetTask does not read them.
        /// </summary>
        public void SetScannerFactor(double scanner1Factor, double scanner2Factor, double scanner3Factor, double scanner4Factor)
        {
            Scanner1Factor = scanner1Factor;
            Scanner2Factor = scanner2Factor;
            Scanner3Factor = scanner3Factor;
            Scanner4Factor = scanner4Factor;
        }

        /// <summary>
        /// A null list throws, and a branch listed twice returns an error; for example, branches 1,
        /// 2, 1 fail on branch 1. The dictionary is swapped in under the lock only once it is
        /// complete, so after an error the previous offsets stay in force.
        /// </summary>
        public string SetOffsetsBase(List<OffsetsBase> offsetsBase)
        {
            if (offsetsBase == null)
                throw new ArgumentNullException();
            var offsetsBaseDictionary = new Dictionary<int, OffsetsBase>();
            foreach (var offsetBase in offsetsBase)
            {
                if (offsetsBaseDictionary.ContainsKey(offsetBase.Branch))
                    return $"Base offset for branch {offsetBase.Branch} defined more than once.";
                offsetsBaseDictionary.Add(offsetBase.Branch, offsetBase);
            }
            lock (ObjectLock)
            {
                _offsetsBase = offsetsBaseDictionary;
            }
            return null;
        }

        /// <summary>
        /// After the base connection succeeds, applies the illumination settings named in the
        /// active device user settings, with no position.
        /// </summary>
        protected override string ConnectTask()
        {
            var error = base.ConnectTask();
            if (error != null)
                return error;

            string settings;
            lock (ObjectLock)
            {
                settings = _activeDeviceUserSettings.IlluminationSettings;
            }
            return SetTask(settings);
        }

        protected override string DisconnectTask()
        {
            // Clears the names so nothing reports an applied illumination while disconnected.
            CurrentIllumination = null;
            CurrentPosition = null;
            return base.DisconnectTask();
        }

        /// <summary>
        /// Set waits for the task and BeginSet only queues it. Both run SetTask under the task name
        /// Set.
        /// </summary>
        public DeviceTaskResult Set(string settings, string position = null)
        {
            return InvokeTask(() => SetTask(settings, position), nameof(Set));
        }
        public DeviceTaskResult BeginSet(string settings, string position = null)
        {
            return BeginInvokeTask(() => SetTask(settings, position), nameof(Set));
        }
        /// <summary>
        /// All inputs are copied under the lock, and the driver is called after the lock is
        /// released.
        /// </summary>
        private string SetTask(string settings, string position = null)
        {
            int branch;
            double translationX, rotationX, translationY, translationZ, translationZUser, rotationZ;
            string positionName;
            lock (ObjectLock)
            {
                var illuminationSettings = _activeIlluminationUserSettings.GetItem(settings);
                if (illuminationSettings == null)
                    return "Settings '" + settings + "' does not exit.";

                branch = illuminationSettings.Branch;
                // Adds the objective's effective X offsets to the entry's X values.
                translationX = illuminationSettings.TranslationX + ObjectiveSettings.EffectiveTranslationX;
                rotationX = illuminationSettings.RotationX + ObjectiveSettings.EffectiveRotationX;
                translationY = illuminationSettings.TranslationY;
                translationZ = illuminationSettings.TranslationZ;
                rotationZ = illuminationSettings.RotationZ;
                positionName = null;
                // An enabled position alignment replaces the entry's TranslationZ. An unknown or
                // disabled position is ignored, and CurrentPosition then ends up null.
                if (position != null)
                {
                    var positionAlignmentSettings = _activePositionAlignmentUserSettings.GetItem(position);
                    if (positionAlignmentSettings != null && positionAlignmentSettings.Enable)
                    {
                        translationZ = positionAlignmentSettings.TranslationZ;
                        positionName = position;
                    }
                }
                // Keeps Z before the objective offset is added. For example, position Z 100 with
                // objective TranslationZ 3 and residual 0.5 gives a user Z of 100 and a driver Z
                // of 103.5.
                translationZUser = translationZ;
                translationZ += ObjectiveSettings.EffectiveTranslationZ;
                rotationZ += ObjectiveSettings.EffectiveRotationZ;
            }
            // The X translation and rotation go to the driver as zero; the Current properties
            // below still record the computed X values.
            var error = Driver.Set(branch, 0, 0, translationY, translationZ, rotationZ);

            // The Current values are updated even when the driver reports an error; in that case
            // only the names are cleared.
            CurrentBranch = branch;
            CurrentTranslationX = translationX;
            CurrentRotationX = rotationX;
            CurrentTranslationY = translationY;
            CurrentTranslationZ = translationZ;
            CurrentTranslationZUser = translationZUser;
            CurrentRotationZ = rotationZ;
            // Scanner offsets start at zero. Scanners 1 and 2 then take the per-branch list entry
            // at index branch - 1 (branch 2 reads index 1) when the list is long enough. A base
            // offset entry for the branch then overrides all four.
            CurrentScanner1Offset = 0;
            CurrentScanner2Offset = 0;
            CurrentScanner3Offset = 0;
            CurrentScanner4Offset = 0;
            if (DeviceSettings.Scanner1Offsets.Count > branch - 1)
                CurrentScanner1Offset = DeviceSettings.Scanner1Offsets[branch - 1];
            if (DeviceSettings.Scanner2Offsets.Count > branch - 1)
                CurrentScanner2Offset = DeviceSettings.Scanner2Offsets[branch - 1];
            if (_offsetsBase.TryGetValue(branch, out var offset))
            {
                CurrentScanner1Offset = offset.Scanner1Offset;
                CurrentScanner2Offset = offset.Scanner2Offset;
                CurrentScanner3Offset = offset.Scanner3Offset;
                CurrentScanner4Offset = offset.Scanner4Offset;
            }

            // On error the names are cleared, so the device does not report the requested settings
            // as applied.
            if (error != null)
            {
                CurrentIllumination = null;
                CurrentPosition = null;
                return error;
            }
            CurrentIllumination = settings;
            CurrentPosition = positionName;
            return null;
        }

        #endregion
        #endregion
    }
}
