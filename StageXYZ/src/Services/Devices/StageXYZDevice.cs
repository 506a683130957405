using MicroscopeCommon.Services.Devices;
using MicroscopeCommon.Services;
using NLog;
using SoftwareCommon.Models.Settings.UserSettings;
using StageXYZ.Models.Settings;
using StageXYZ.Services.Devices.Models;
using StageXYZ.Services.Drivers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace StageXYZ.Services.Devices
{
    /// <summary>
    /// The driver type comes from the base class through DriversType, and every driver call below
    /// goes through its Driver property.
    /// </summary>
    public class StageXYZDevice : BaseDevice<IStageXYZDriver>
    {
        // Private constants

        private const string DeviceUserSettingsName = "DeviceSettings";
        /// <summary>
        /// These names are the keys under which the three user setting groups are loaded in
        /// Initialize and saved in SaveUserSettings, so changing one changes where the saved file
        /// is looked up.
        /// </summary>
        private const string PositionSettingsName = "PositionSettings";
        private const string ZStackSettingsName = "ZStackSettings";

        /// <summary>
        /// Tolerances are in stage coordinate units, which the log and validation messages label as
        /// µm. For example, a target X of 1000 still counts as matched at 1015, but not at 1021.
        /// </summary>
        private const double PositionXYMaxDistance = 20;
        private const double PositionZMaxDistance = 0.3;
        /// <summary>
        /// When MoveTask reads the position back, a gap larger than this on any axis triggers one
        /// more Move call.
        /// </summary>
        private const double PositionMoveMaxDistance = 0.2;
        /// <summary>
        /// BigMoveTask applies this speed to all three axes for the duration of a load or imaging
        /// move.
        /// </summary>
        private const int BigMoveSpeed = 1000;

        // Private fields

        private StageXYZComponentSettings _deviceSettings;
        /// <summary>
        /// These are assigned in Initialize, so they are null until then. While unfrozen, active
        /// and pending refer to the same object.
        /// </summary>
        private StageXYZDeviceUserSettings _activeDeviceUserSettings;
        private StageXYZDeviceUserSettings _pendingDeviceUserSettings;
        /// <summary>
        /// The pending lists are readonly and are filled in place by Initialize. Only the active
        /// references are swapped by freeze and unfreeze.
        /// </summary>
        private UserSettingsList<PositionUserSettings> _activePositionUserSettings;
        private readonly UserSettingsList<PositionUserSettings> _pendingPositionUserSettings;
        private UserSettingsList<ZStackUserSettings> _activeZStackUserSettings;
        private readonly UserSettingsList<ZStackUserSettings> _pendingZStackUserSettings;

        /// <summary>
        /// These hold a one-shot hint from StageAtPosition. The next Update consumes the hint and
        /// resets all three to null.
        /// </summary>
        private string _stageAtPosition;
        private string _stageAtZStack;
        private int? _stageAtPlane;
        /// <summary>
        /// These hold the XY offsets of the last MoveTask. CoordinatesAtPositionZStack subtracts
        /// them so the shifted target still matches its named position. Every other move and
        /// Update's hint path reset them to zero.
        /// </summary>
        private double _moveOffsetX;
        private double _moveOffsetY;

        /// <summary>
        /// These are written only by UpdateCameraInfo and exposed read-only through the base
        /// GetProperty helper.
        /// </summary>
        private int _cameraAOIWidth;
        private int _cameraAOIHeight;
        private double _cameraVoxelXYSize;

        /// <summary>
        /// Null means unknown. ClearXYZStageStatus sets null after any driver error, and
        /// BigMoveTask then skips restoring the speed of that axis.
        /// </summary>
        private double? _currentPositionX;
        private double? _currentPositionY;
        private double? _currentPositionZ;

        private double? _currentSpeedX;
        private double? _currentSpeedY;
        private double? _currentSpeedZ;

        /// <summary>
        /// These labels name the position, stack and plane the stage was last moved to. Update and
        /// ForgetCurrentPosition drop them when they no longer apply.
        /// </summary>
        private string _currentPosition;
        private string _currentZStack;
        private int? _currentPlane;

        // Initialization

        private static Logger Log { get { return LogManager.GetCurrentClassLogger(); } }

        public StageXYZDevice()
        {
            // The position list gets InitializePositionSettings as its item callback, and the
            // Z-stack list gets none.
            _pendingPositionUserSettings = new UserSettingsList<PositionUserSettings>("Position", InitializePositionSettings);
            _pendingPositionUserSettings.SetOwner(this);
            // Starting with active equal to pending means the device begins unfrozen, so
            // HasPendingChanges finds no difference.
            _activePositionUserSettings = _pendingPositionUserSettings;
            _pendingZStackUserSettings = new UserSettingsList<ZStackUserSettings>("Stack", null);
            _pendingZStackUserSettings.SetOwner(this);
            _activeZStackUserSettings = _pendingZStackUserSettings;
        }

        /// <summary>
        /// Two driver types are offered to the base class for selection.
        /// </summary>
        protected override ReadOnlyCollection<Type> DriversType => new List<Type> { typeof(SmarActMCSStageXYZDriver), typeof(SoftwareStageXYZDriver) }.AsReadOnly();

        // Public properties

        public UserSettingsList<PositionUserSettings> PositionSettings => _pendingPositionUserSettings;

        public UserSettingsList<ZStackUserSettings> ZStackSettings => _pendingZStackUserSettings;

        /// <summary>
        /// This value is used as a sign factor in every stack plane Z formula and offset
        /// conversion, and BeginMoveTop and BeginMoveBottom test it against 1. It reads
        /// _deviceSettings, so it needs Initialize.
        /// </summary>
        public int ZStackDirection => _deviceSettings.StackDirection;

        /// <summary>
        /// The base commands are extended with the eight stage commands listed here.
        /// </summary>
        public override ReadOnlyCollection<Type> CommandsType => base.CommandsType.Concat(new List<Type>
        {
            typeof(Models.Commands.ForgetCurrentPositionCommand),
            typeof(Models.Commands.GetZStackCommand),
            typeof(Models.Commands.GetZStackNamesCommand),
            typeof(Models.Commands.MoveCommand),
            typeof(Models.Commands.PositionGetCommand),
            typeof(Models.Commands.PositionNamesGetCommand),
            typeof(Models.Commands.PositionSetCommand),
            typeof(Models.Commands.SetZStackCommand),
        }).ToList().AsReadOnly();

        public override bool HasPendingChanges
        {
            get
            {
                lock (ObjectLock)
                {
                    // Only the two lists are compared. While unfrozen, each pair is the same
                    // object, so a difference shows up only after FreezeUserSettings has pointed
                    // the active fields elsewhere and the pending list has been modified since.
                    if (_pendingPositionUserSettings.ModifiedVersion != _activePositionUserSettings.ModifiedVersion)
                        return true;
                    if (_pendingZStackUserSettings.ModifiedVersion != _activeZStackUserSettings.ModifiedVersion)
                        return true;
                    return false;
                }
            }
        }

        /// <summary>
        /// This reads the pending device settings under that object's own lock, so it throws until
        /// Initialize has assigned them.
        /// </summary>
        public double MinTileOverlap { get { lock (_pendingDeviceUserSettings.ObjectLock) return _pendingDeviceUserSettings.MinTileOverlap; } }

        /// <summary>
        /// This reads the active copy, which differs from MinTileOverlap only while frozen.
        /// </summary>
        public double ActiveMinTileOverlap { get { lock (_activeDeviceUserSettings.ObjectLock) return _activeDeviceUserSettings.MinTileOverlap; } }

        public int CameraAOIWidth { get { return GetProperty(ref _cameraAOIWidth); } }

        public int CameraAOIHeight { get { return GetProperty(ref _cameraAOIHeight); } }

        public double CameraVoxelXYSize { get { return GetProperty(ref _cameraVoxelXYSize); } }

        /// <summary>
        /// The setters are private, so these values change only through the tasks, Update and
        /// ClearXYZStageStatus in this class.
        /// </summary>
        public double? CurrentPositionX { get { return GetProperty(ref _currentPositionX); } private set { SetProperty(ref _currentPositionX, value); } }

        public double? CurrentPositionY { get { return GetProperty(ref _currentPositionY); } private set { SetProperty(ref _currentPositionY, value); } }

        public double? CurrentPositionZ { get { return GetProperty(ref _currentPositionZ); } private set { SetProperty(ref _currentPositionZ, value); } }

        public double? CurrentSpeedX { get { return GetProperty(ref _currentSpeedX); } private set { SetProperty(ref _currentSpeedX, value); } }

        public double? CurrentSpeedY { get { return GetProperty(ref _currentSpeedY); } private set { SetProperty(ref _currentSpeedY, value); } }

        public double? CurrentSpeedZ { get { return GetProperty(ref _currentSpeedZ); } private set { SetProperty(ref _currentSpeedZ, value); } }

        public string CurrentPosition { get { return GetProperty(ref _currentPosition); } private set { SetProperty(ref _currentPosition, value); } }

        public string CurrentZStack { get { return GetProperty(ref _currentZStack); } private set { SetProperty(ref _currentZStack, value); } }

        public int? CurrentPlane { get { return GetProperty(ref _currentPlane); } private set { SetProperty(ref _currentPlane, value); } }

        // Public initialization methods

        public override string Initialize(string name, MicroscopeAppServices services)
        {
            // The base initialization runs first, and the first error from any step is returned
            // unchanged or with a prefix, which stops the remaining loads.
            var error = base.Initialize(name, services);
            if (error != null)
                return error;

            // load settings
            error = services.SettingsManager.LoadComponentSettings(name, out _deviceSettings);
            if (error != null)
                return $"Settings are not valid. {error}";
            // The device user settings object is produced by the loader through the out parameter,
            // so it gets its owner and becomes active only after a successful load.
            error = services.SettingsManager.LoadUserSettings(name, DeviceUserSettingsName, out _pendingDeviceUserSettings, false);
            if (error != null)
                return $"User settings are not valid. {error}";
            _pendingDeviceUserSettings.SetOwner(this);
            _activeDeviceUserSettings = _pendingDeviceUserSettings;
            // Both lists are loaded into the existing readonly instances, so the references set up
            // in the constructor stay valid.
            error = services.SettingsManager.LoadUserSettingsList(name, PositionSettingsName, _pendingPositionUserSettings, false);
            if (error != null)
                return $"Position settings are not valid. {error}";
            error = services.SettingsManager.LoadUserSettingsList(name, ZStackSettingsName, _pendingZStackUserSettings, false);
            if (error != null)
                return $"Z-Stack settings are not valid. {error}";

            return null;
        }


        // Untility methods

        public ReadOnlyCollection<PositionUserSettings> GetActivePositions()
        {
            // Calling ToList inside the lock hands callers a separate list of the current active
            // items.
            lock (ObjectLock)
                return _activePositionUserSettings.GetItems().ToList().AsReadOnly();
        }

        public PositionUserSettings GetActivePosition(string name)
        {
            lock (ObjectLock)
                return _activePositionUserSettings.GetItem(name);
        }

        public ZStackUserSettings GetActiveZStack(string name)
        {
            lock (ObjectLock)
                return _activeZStackUserSettings.GetItem(name);
        }


        // Public set methods

        public void SetMinTileOverlap(double minTileOverlap)
        {
            // Only the pending device settings are changed. While frozen, ActiveMinTileOverlap
            // keeps the old value until the next freeze or unfreeze.
            lock (_pendingDeviceUserSettings.ObjectLock)
                _pendingDeviceUserSettings.MinTileOverlap = minTileOverlap;
        }

        public void UpdateCameraInfo(int aoiWidth, int aoiHeight, double voxelXYSize)
        {
            // Each value goes through the base SetProperty.
            SetProperty(ref _cameraAOIWidth, aoiWidth);
            SetProperty(ref _cameraAOIHeight, aoiHeight);
            SetProperty(ref _cameraVoxelXYSize, voxelXYSize);
        }

        public override string SaveUserSettings(string directory)
        {
            lock (ObjectLock)
            {
                // The active objects are saved in a fixed order, and the method stops at the first
                // error, so earlier groups may already have been written.
                var error = Services.SettingsManager.SaveSettings(directory, Name, DeviceUserSettingsName, _activeDeviceUserSettings);
                if (error != null)
                    return error;
                error = Services.SettingsManager.SaveSettings(directory, Name, PositionSettingsName, _activePositionUserSettings);
                if (error != null)
                    return error;
                error = Services.SettingsManager.SaveSettings(directory, Name, ZStackSettingsName, _activeZStackUserSettings);
                if (error != null)
                    return error;
            }
            return null;
        }

        public override void FreezeUserSettings()
        {
            lock (ObjectLock)
            {
                // The active fields take the Clone results, so from here on pending edits and
                // active reads use different objects until UnfreezeUserSettings runs.
                _activeDeviceUserSettings = (StageXYZDeviceUserSettings)_pendingDeviceUserSettings.Clone();
                _activePositionUserSettings = (UserSettingsList<PositionUserSettings>)_pendingPositionUserSettings.Clone();
                _activeZStackUserSettings = (UserSettingsList<ZStackUserSettings>)_pendingZStackUserSettings.Clone();
            }
        }

        public override void UnfreezeUserSettings()
        {
            lock (ObjectLock)
            {
                // The active fields return to the pending objects, and the Clone results from the
                // last freeze are dropped.
                _activeDeviceUserSettings = _pendingDeviceUserSettings;
                _activePositionUserSettings = _pendingPositionUserSettings;
                _activeZStackUserSettings = _pendingZStackUserSettings;
            }
        }

        // Private methods

        protected override string Update()
        {
            // reading xyz stage position should be quick, there is no need to only do it rarely

            var error = Driver.GetPosition(out double x, out double y, out double z);
            // A failed read leaves no trustworthy state, so every coordinate, speed, label and
            // offset is cleared before the error is returned.
            if (error != null)
            {
                // do not write to CurrentPosition* because it is only queried periodically and the state may be different now
                ClearXYZStageStatus();
                return error;
            }
            // The read coordinates are always published before any label check, so the coordinate
            // properties track the hardware even when the labels are dropped.
            CurrentPositionX = x;
            CurrentPositionY = y;
            CurrentPositionZ = z;

            string stagepos = null, stagestack = null;
            int? stageplane = null;
            // The hint and the current labels are read under the lock into locals, so the
            // tolerance check below runs outside it.
            lock (ObjectLock)
            {
                // A pending hint takes priority over the current labels and is consumed here. It
                // is only matched on a later Update if it is still within tolerance.
                if (_stageAtPosition != null)
                {
                    if (_stageAtPosition != null)
                    {
                        stagepos = _stageAtPosition;
                        stagestack = _stageAtZStack;
                        stageplane = _stageAtPlane;
                        _stageAtPosition = null;
                        _stageAtZStack = null;
                        _stageAtPlane = null;
                    }

                    // Offsets are reset together with the hint, so a hinted position is compared
                    // against its stored coordinates without any shift.
                    _moveOffsetX = 0.0;
                    _moveOffsetY = 0.0;
                }
                else if (CurrentPosition != null)
                {
                    // With no hint, the existing labels are re-checked, so a stage moved by other
                    // means loses its labels on the next Update.
                    stagepos = CurrentPosition;
                    stagestack = CurrentZStack;
                    stageplane = CurrentPlane;
                }
            }

            if (stagepos != null)
            {
                // A position that has been deleted from the active list yields (false, false),
                // which clears all three labels.
                var result = CoordinatesAtPositionZStack(x, y, z, stagepos, stagestack, stageplane);
                if (result.Item1 == true)
                    CurrentPosition = stagepos;
                else
                    CurrentPosition = null;
                // The stack and plane survive only when both XY and Z match. Item2 is false
                // whenever no stack is named, so a position label without a stack keeps
                // CurrentZStack and CurrentPlane null.
                if (result.Item1 == true && result.Item2 == true)
                {
                    CurrentZStack = stagestack;
                    CurrentPlane = stageplane;
                }
                else
                {
                    CurrentZStack = null;
                    CurrentPlane = null;
                }
            }

            return null;
        }

        /// <summary>
        /// This returns XY match and Z match as Item1 and Item2. The target comes from the active
        /// position, is optionally shifted to a stack plane, and is then reduced by the stored move
        /// offsets.
        /// </summary>
        private Tuple<bool, bool> CoordinatesAtPositionZStack(double x, double y, double z, string positionName, string zStackName, int? plane)
        {
            if (positionName == null)
                throw new ArgumentException("Argument positionName cannot be null.");
            // A stack name without a plane would make plane.Value below throw, so the case is
            // rejected with an exception instead.
            if (zStackName != null && !plane.HasValue)
                throw new ArgumentException("Argument plane cannot be null if zStack is not null.");

            double px, py, pz;
            lock (ObjectLock)
            {
                // Lookups happen under the lock so that freeze and unfreeze cannot swap the lists
                // halfway through.
                var pos = _activePositionUserSettings.GetItem(positionName);
                if (pos == null)
                    return new Tuple<bool, bool>(false, false);
                ZStackUserSettings zStack = null;
                if (zStackName != null)
                    zStack = _activeZStackUserSettings.GetItem(zStackName);
                px = pos.PositionX;
                py = pos.PositionY;
                // An unknown stack name falls back to the plain position Z. Otherwise the planes
                // are centred on it. With Planes 5, Step 2 and direction 1, plane 1 is Z+4, plane
                // 3 is Z and plane 5 is Z−4.
                if (zStack == null)
                    pz = pos.PositionZ;
                else
                    pz = pos.PositionZ + ZStackDirection * ((zStack.Planes - 1) * zStack.Step / 2 - (plane.Value - 1) * zStack.Step);
            }

            // Only the XY move offsets are applied. The Z offset passed is 0 because MoveTask does
            // not store one.
            ComputePositionWithOffset(ref px, ref py, ref pz, _moveOffsetX, _moveOffsetY, 0);

            // XY is matched within 20 on each axis. Update uses Item1 for CurrentPosition and
            // both for the stack and plane.
            bool isXYOk = Math.Abs(x - px) <= PositionXYMaxDistance && Math.Abs(y - py) <= PositionXYMaxDistance;
            // Z is matched to 0.3 only when a stack is named, so plain positions never report a Z
            // match.
            bool isZOk = zStackName != null && Math.Abs(z - pz) <= PositionZMaxDistance;
            return Tuple.Create(isXYOk, isZOk);
        }

        /// <summary>
        /// A null position clears any pending hint. A stack name without a plane makes the next
        /// Update throw from CoordinatesAtPositionZStack.
        /// </summary>
        public void StageAtPosition(string position, string zStack = null, int? plane = null)
        {
            lock (ObjectLock)
            {
                _stageAtPosition = position;
                _stageAtZStack = zStack;
                _stageAtPlane = plane;
            }
        }

        /// <summary>
        /// Only the labels are dropped. Coordinates, speeds and move offsets remain as they are.
        /// </summary>
        public void ForgetCurrentPosition()
        {
            CurrentPosition = null;
            CurrentZStack = null;
            CurrentPlane = null;
        }

        public string GetClosestPosition(double x, double y, out double distance)
        {
            // note: this method is used frequently by external components to determine currentposition
            // locking is not used intentionally because it use a "pending" settings that is not frequently changed and it is not used internally
            // there is a downside that it can return weird results is settings are changed while it is used
            // the accepted risk is that there will be minimal amount of external invocations and they will occur when there are not many runtime settings changes
            // it can be safely changed to use "active" settings (with locking) if needed

            string name = null;
            distance = 0.0;
            // With an empty list, the loop does not run, so the method returns null and distance
            // stays PositiveInfinity.
            double d = double.PositiveInfinity;
            foreach (var settings in _pendingPositionUserSettings.GetItems())
            {
                // Distance is measured in the XY plane only, with Z ignored. For example, points
                // (0,0) and (3,4) give a distance of 5.
                double dist = Math.Sqrt(Math.Pow(settings.PositionX - x, 2) + Math.Pow(settings.PositionY - y, 2));
                // A strict comparison means that on equal distances the earlier item in the list
                // wins.
                if (dist < d)
                {
                    d = dist;
                    name = settings.Name;
                }
            }

            distance = d;
            return name;
        }

        /// <summary>
        /// This returns an error string for a null or unknown name, and then x, y and z stay 0.
        /// Otherwise it fills them with the pending position shifted by the offsets.
        /// </summary>
        public string ComputePositionWithOffset(string positionName, double offsetX, double offsetY, double offsetZ, out double x, out double y, out double z)
        {
            // notes:
            // offset_i corresponds to schifting LEFT, UP and BELOW, in the microscope axes.

            x = 0.0; y = 0.0; z = 0.0;

            if (positionName == null)
                return "Position name must be specified.";

            // This reads the pending list without the device lock, like GetClosestPosition, so it
            // sees unsaved edits even while frozen.
            var pos = _pendingPositionUserSettings.GetItem(positionName);
            if (pos == null)
                return $"Position '{positionName}' does not exist.";

            // All three coordinates are read under the position's own lock, so they come from one
            // consistent state of that entry.
            lock (pos.ObjectLock)
            {
                x = pos.PositionX;
                y = pos.PositionY;
                z = pos.PositionZ;
            }

            ComputePositionWithOffset(ref x, ref y, ref z, offsetX, offsetY, offsetZ);
            return null;
        }

        /// <summary>
        /// Offsets are subtracted, and Z is scaled by ZStackDirection. For example, x 100 with
        /// offsetX 5 gives 95, and z 50 with offsetZ 2 and direction −1 gives 52.
        /// </summary>
        public void ComputePositionWithOffset(ref double x, ref double y, ref double z, double offsetX, double offsetY, double offsetZ)
        {
            x = x - offsetX;
            y = y - offsetY;
            z = z - ZStackDirection * offsetZ;
        }

        /// <summary>
        /// This is the inverse of ComputePositionWithOffset: feeding its outputs back in with point
        /// 1 returns point 2 on X and Y, and on Z too when ZStackDirection is 1 or −1.
        /// </summary>
        public void ComputeOffsetBetweenPositions(double x1, double y1, double z1, double x2, double y2, double z2, out double offsetX, out double offsetY, out double offsetZ)
        {
            // after the computation, the last two following equation are true:
            // x1 == x2 + offsetX
            // y1 == y2 + offsetY

            offsetX = x1 - x2;
            offsetY = y1 - y2;
            // Multiplying by the direction matches the direction factor that
            // ComputePositionWithOffset applies when the offset is used.
            offsetZ = (z1 - z2) * ZStackDirection;
        }

        /// <summary>
        /// The new entry is added to the pending list, so movement and matching see it only when
        /// the active list is the pending one or after the next freeze.
        /// </summary>
        public void AddNewPosition(double x, double y, double z)
        {
            var s = _pendingPositionUserSettings.AddNewItem(null);
            lock (s.ObjectLock)
            {
                // Coordinates are stored to one decimal place, so 12.34 becomes 12.3.
                s.PositionX = Math.Round(x, 1);
                s.PositionY = Math.Round(y, 1);
                s.PositionZ = Math.Round(z, 1);
            }
        }

        /// <summary>
        /// A null or unknown name is ignored without any error, and values are rounded to one
        /// decimal place like in AddNewPosition.
        /// </summary>
        public void UpdatePosition(string positionName, double x, double y, double z)
        {
            if (positionName == null)
                return;
            var s = _pendingPositionUserSettings.GetItem(positionName);
            if (s == null)
                return;
            lock (s.ObjectLock)
            {
                s.PositionX = Math.Round(x, 1);
                s.PositionY = Math.Round(y, 1);
                s.PositionZ = Math.Round(z, 1);
            }
        }

        /// <summary>
        /// Element 0 of the limit array is the minimum and element 1 is the maximum, and both ends
        /// are allowed. Null means the value is valid.
        /// </summary>
        public string ValidatePositionX(double x)
        {
            if (x < _deviceSettings.PositionXLimit[0] || x > _deviceSettings.PositionXLimit[1])
                return $"Position X is out of range ({_deviceSettings.PositionXLimit[0]}µm to {_deviceSettings.PositionXLimit[1]}µm).";
            return null;
        }

        public string ValidatePositionY(double y)
        {
            if (y < _deviceSettings.PositionYLimit[0] || y > _deviceSettings.PositionYLimit[1])
                return $"Position Y is out of range ({_deviceSettings.PositionYLimit[0]}µm to {_deviceSettings.PositionYLimit[1]}µm).";
            return null;
        }

        public string ValidatePositionZ(double z)
        {
            if (z < _deviceSettings.PositionZLimit[0] || z > _deviceSettings.PositionZLimit[1])
                return $"Position Z is out of range ({_deviceSettings.PositionZLimit[0]}µm to {_deviceSettings.PositionZLimit[1]}µm).";
            return null;
        }

        /// <summary>
        /// This resets every cached value to unknown after a failure or on connect and disconnect,
        /// so no stale coordinate or label outlives a driver problem.
        /// </summary>
        private void ClearXYZStageStatus()
        {
            CurrentPositionX = null;
            CurrentPositionY = null;
            CurrentPositionZ = null;
            CurrentSpeedX = null;
            CurrentSpeedY = null;
            CurrentSpeedZ = null;
            CurrentPosition = null;
            CurrentZStack = null;
            CurrentPlane = null;

            // Offsets are cleared along with the labels they served, so a later hint is not
            // compared against an old shift.
            _moveOffsetX = 0.0;
            _moveOffsetY = 0.0;
        }

        /// <summary>
        /// This is the item callback given to the pending position list in the constructor. It
        /// seeds an entry with the current stage coordinates.
        /// </summary>
        private void InitializePositionSettings(PositionUserSettings positionSetting)
        {
            var currentX = CurrentPositionX;
            var currentY = CurrentPositionY;
            var currentZ = CurrentPositionZ;
            // If any axis is unknown, such as after a driver error, the entry is left unchanged
            // rather than partly filled.
            if (currentX == null || currentY == null || currentZ == null)
                return;
            lock (positionSetting.ObjectLock)
            {
                positionSetting.PositionX = currentX.Value;
                positionSetting.PositionY = currentY.Value;
                positionSetting.PositionZ = currentZ.Value;
            }
        }

        protected override string ConnectTask()
        {
            // Clearing before connecting ensures a failed connect leaves no values from an earlier
            // session.
            ClearXYZStageStatus();
            var error = base.ConnectTask();
            if (error != null)
                return error;
            // One Update right after connecting fills the coordinate properties, and it fails the
            // connect if the position cannot be read.
            error = Update();
            if (error != null)
                return error;
            CurrentSpeedX = 0; // unsafe - driver speed can be different
            CurrentSpeedY = 0; // unsafe - driver speed can be different
            CurrentSpeedZ = 0; // unsafe - driver speed can be different
            return null;
        }

        /// <summary>
        /// Status is cleared before the base disconnect, so the properties are unknown even if the
        /// disconnect itself returns an error.
        /// </summary>
        protected override string DisconnectTask()
        {
            ClearXYZStageStatus();
            return base.DisconnectTask();
        }

        /// <summary>
        /// This runs MoveTask through the base InvokeTask under the name "Move". BeginMove below
        /// runs the same task through BeginInvokeTask.
        /// </summary>
        public DeviceTaskResult Move(string position, string zStack = null, int? plane = null, List<double> offset = null)
        {
            return InvokeTask(() => MoveTask(position, zStack, plane, offset), "Move");
        }

        public DeviceTaskResult BeginMove(string position, string zStack = null, int? plane = null, List<double> offset = null)
        {
            return BeginInvokeTask(() => MoveTask(position, zStack, plane, offset), "Move");
        }

        /// <summary>
        /// The stack is looked up first only to learn its plane count. MoveTask validates position
        /// and stack again when it runs.
        /// </summary>
        public DeviceTaskResult BeginMoveTop(string position, string zStack)
        {
            ZStackUserSettings zStackSettings;
            lock (ObjectLock)
            {
                zStackSettings = _activeZStackUserSettings.GetItem(zStack);
            }
            if (zStackSettings == null)
                return new DeviceTaskResult($"Z-Stack setting '{zStack}' does not exit.");

            // With direction 1 the top is the last plane, and otherwise it is plane 1.
            // BeginMoveBottom picks the opposite plane.
            if (ZStackDirection == 1)
                return BeginInvokeTask(() => MoveTask(position, zStack, zStackSettings.Planes), "MoveTop");
            else
                return BeginInvokeTask(() => MoveTask(position, zStack, 1), "MoveTop");
        }

        public DeviceTaskResult BeginMoveBottom(string position, string zStack)
        {
            // The stack is looked up in the active list to get its plane count before the task is
            // queued.
            var zStackSettings = _activeZStackUserSettings.GetItem(zStack);
            if (zStackSettings == null)
                return new DeviceTaskResult($"Z-Stack setting '{zStack}' does not exit.");

            if (ZStackDirection == 1)
                return BeginInvokeTask(() => MoveTask(position, zStack, 1), "MoveBottom");
            else
                return BeginInvokeTask(() => MoveTask(position, zStack, zStackSettings.Planes), "MoveBottom");
        }

        /// <summary>
        /// This resolves the target from active settings under the lock, applies the optional
        /// offset, moves, and retries once if the read-back position is off. It then publishes the
        /// target and labels, or clears status on any error.
        /// </summary>
        private string MoveTask(string position, string zStack, int? plane, List<double> offset = null)
        {
            // Without a plane, the stack Z formula has no plane index, so the call is rejected
            // before any lookup.
            if (zStack != null && !plane.HasValue)
                return "Plane is not specified.";

            double x, y, z;
            lock (ObjectLock)
            {
                var positionSettings = _activePositionUserSettings.GetItem(position);
                if (positionSettings == null)
                    return $"Position setting '{position}' does not exit.";
                x = positionSettings.PositionX;
                y = positionSettings.PositionY;
                if (zStack != null)
                {
                    var zStackSettings = _activeZStackUserSettings.GetItem(zStack);
                    if (zStackSettings == null)
                        return $"Z-Stack setting '{zStack}' does not exit.";
                    // Planes are numbered from 1 to Planes, and both ends are allowed.
                    if (plane < 1)
                        return $"Z-Stack plane must be larger than zero.";
                    if (plane > zStackSettings.Planes)
                        return $"Cannot move to plane {plane}. Z-Stack '{zStack}' contains only {zStackSettings.Planes} planes.";
                    // This is the same centred plane formula as in CoordinatesAtPositionZStack, so
                    // a completed move is later recognised at the same Z.
                    z = positionSettings.PositionZ + ZStackDirection * ((zStackSettings.Planes - 1) * zStackSettings.Step / 2 - (plane.Value - 1) * zStackSettings.Step);
                }
                else
                    z = positionSettings.PositionZ;
            }

            if (offset != null)
            {
                // The offset list must have at least three elements, in X, Y, Z order. Only X and
                // Y are kept for matching in Update.
                ComputePositionWithOffset(ref x, ref y, ref z, offset[0], offset[1], offset[2]);
                _moveOffsetX = offset[0];
                _moveOffsetY = offset[1];
            }
            else
            {
                _moveOffsetX = 0.0;
                _moveOffsetY = 0.0;
            }

            // The read-back check runs only if the first move reports no error.
            var error = Driver.Move(x, y, z);
            if (error == null)
            {
                // check if movement progressed to the destination
                error = Driver.GetPosition(out double cx, out double cy, out double cz);
                if (error == null)
                {
                    // If any single axis differs by more than 0.2 from the target, one more move
                    // is issued. The result of that second move is not read back.
                    if (Math.Abs(x - cx) > PositionMoveMaxDistance || Math.Abs(y - cy) > PositionMoveMaxDistance || Math.Abs(z - cz) > PositionMoveMaxDistance)
                    {
                        Log.Warn($"Stage did not reach desired position {x}um, {y}um, {z}um. " +
                                 $"Current stage position is {cx}um, {cy}um, {cz}um. Starting movement again.");
                        // The second move's error replaces the first error value, so a failing
                        // retry clears status below.
                        error = Driver.Move(x, y, z);
                    }
                }
            }
            if (error != null)
            {
                // do not write to CurrentPosition because it is only queried periodically and the state may be different now
                ClearXYZStageStatus();
                return error;
            }

            // The computed target is published, not the read-back coordinates, and Update later
            // replaces it with driver readings.
            CurrentPositionX = x;
            CurrentPositionY = y;
            CurrentPositionZ = z;
            CurrentPosition = position;
            CurrentZStack = zStack;
            // The plane label is kept only together with a stack, so a plane passed without a
            // stack is dropped.
            CurrentPlane = (zStack == null) ? (int?)null : plane;
            return null;
        }

        public DeviceTaskResult MoveZ(string position, string zStack, int plane)
        {
            return InvokeTask(() => MoveZTask(position, zStack, plane), "MoveZ");
        }

        /// <summary>
        /// Only Z moves. X, Y and the stored move offsets stay unchanged, and the plane is
        /// validated the same way as in MoveTask.
        /// </summary>
        private string MoveZTask(string position, string zStack, int plane)
        {
            double z;
            lock (ObjectLock)
            {
                var positionSettings = _activePositionUserSettings.GetItem(position);
                if (positionSettings == null)
                    return $"Position setting '{position}' does not exit.";
                var zStackSettings = _activeZStackUserSettings.GetItem(zStack);
                if (zStackSettings == null)
                    return $"Z-Stack setting '{zStack}' does not exit.";
                if (plane < 1)
                    return $"Z-Stack plane must be larger than zero.";
                if (plane > zStackSettings.Planes)
                    return $"Cannot move to plane {plane}. Z-Stack '{zStack}' contains only {zStackSettings.Planes} planes.";
                z = positionSettings.PositionZ + ZStackDirection * ((zStackSettings.Planes - 1) * zStackSettings.Step / 2 - (plane - 1) * zStackSettings.Step);
            }

            // Any driver error clears all cached status, including X, Y and the speeds, not only
            // Z.
            var error = Driver.MoveZ(z);
            if (error != null)
            {
                // do not write to CurrentPosition because it is only queried periodically and the state may be different now
                ClearXYZStageStatus();
                return error;
            }

            // CurrentPositionX and CurrentPositionY stay as they were, because only Z was
            // commanded.
            CurrentPositionZ = z;
            CurrentPosition = position;
            CurrentZStack = zStack;
            CurrentPlane = plane;
            return null;
        }

        /// <summary>
        /// The load coordinates and axis order come from the component settings, so this needs
        /// Initialize. BeginMoveImaging does the same with the imaging settings.
        /// </summary>
        public DeviceTaskResult BeginMoveLoad()
        {
            return BeginInvokeTask(() => BigMoveTask(_deviceSettings.LoadPositionX, _deviceSettings.LoadPositionY, _deviceSettings.LoadPositionZ, _deviceSettings.LoadPositionMoveOrder), "MoveLoad");
        }

        public DeviceTaskResult BeginMoveImaging()
        {
            return BeginInvokeTask(() => BigMoveTask(_deviceSettings.ImagingPositionX, _deviceSettings.ImagingPositionY, _deviceSettings.ImagingPositionZ, _deviceSettings.ImagingPositionMoveOrder), "MoveImaging");
        }

        /// <summary>
        /// This moves one axis at a time at BigMoveSpeed, in the order given by moveOrder, and then
        /// restores the previously known speeds.
        /// </summary>
        private string BigMoveTask(double x, double y, double z, string moveOrder)
        {
            _moveOffsetX = 0.0;
            _moveOffsetY = 0.0;

            // The speeds are saved before changing them. An unknown speed stays null and is not
            // restored afterwards.
            var originalSpeedX = CurrentSpeedX;
            var originalSpeedY = CurrentSpeedY;
            var originalSpeedZ = CurrentSpeedZ;

            // Each step runs only if the previous one succeeded, so the first failure stops the
            // whole sequence.
            var error = Driver.SetSpeedX(BigMoveSpeed);
            if (error == null)
                error = Driver.SetSpeedY(BigMoveSpeed);
            if (error == null)
                error = Driver.SetSpeedZ(BigMoveSpeed);

            // The order string is read character by character. For example, "ZXY" moves Z, then X,
            // then Y. Axes not named are not moved.
            foreach (char c in moveOrder)
            {
                if (error != null)
                    break;
                switch (c)
                {
                    case 'X': error = Driver.MoveX(x); break;
                    case 'Y': error = Driver.MoveY(y); break;
                    case 'Z': error = Driver.MoveZ(z); break;
                    // Any other character, including lowercase letters, is skipped, and the loop
                    // continues.
                    default: continue;
                }
            }

            // Restoring happens only when all moves succeeded. After a failure, the axes may stay
            // at BigMoveSpeed, and status is cleared below.
            if (error == null && originalSpeedX != null)
                error = Driver.SetSpeedX(originalSpeedX.Value);
            if (error == null && originalSpeedY != null)
                error = Driver.SetSpeedY(originalSpeedY.Value);
            if (error == null && originalSpeedZ != null)
                error = Driver.SetSpeedZ(originalSpeedZ.Value);

            if (error != null)
            {
                // do not write to CurrentPosition because it is only queried periodically and the state may be different now
                ClearXYZStageStatus();
                return error;
            }
            CurrentPositionX = x;
            CurrentPositionY = y;
            CurrentPositionZ = z;
            // Load and imaging coordinates are not named positions, so the labels are cleared even
            // on success.
            CurrentPosition = null;
            CurrentZStack = null;
            CurrentPlane = null;
            return null;
        }

        public DeviceTaskResult BeginMoveTo(double x, double y, double z)
        {
            return BeginInvokeTask(() => MoveToTask(x, y, z), "MoveTo");
        }

        /// <summary>
        /// This moves directly to absolute coordinates without a read-back check, and the result is
        /// unlabelled.
        /// </summary>
        private string MoveToTask(double x, double y, double z)
        {
            _moveOffsetX = 0.0;
            _moveOffsetY = 0.0;

            var error = Driver.Move(x, y, z);
            if (error != null)
            {
                // do not write to CurrentPosition because it is only queried periodically and the state may be different now
                ClearXYZStageStatus();
                return error;
            }

            CurrentPositionX = x;
            CurrentPositionY = y;
            CurrentPositionZ = z;
            // The labels are cleared because raw coordinates are not tied to a named position,
            // even if they equal one.
            CurrentPosition = null;
            CurrentZStack = null;
            CurrentPlane = null;
            return null;
        }

        /// <summary>
        /// This sets the X speed through the base InvokeTask. SetSpeedY and SetSpeedZ below follow
        /// the same pattern for their axes.
        /// </summary>
        public DeviceTaskResult SetSpeedX(double speed)
        {
            return InvokeTask(() => SetSpeedXTask(speed), "SetSpeedX");
        }

        private string SetSpeedXTask(double speed)
        {
            // A failed speed change clears all cached status, including positions and labels, not
            // only the speed.
            var error = Driver.SetSpeedX(speed);
            if (error != null)
            {
                // do not write to CurrentSpeedX because it is only queried periodically and the state may be different now
                ClearXYZStageStatus();
                return error;
            }
            // The requested value is recorded as the current speed, and BigMoveTask later restores
            // this value.
            CurrentSpeedX = speed;
            return error;
        }

        public DeviceTaskResult SetSpeedY(double speed)
        {
            return InvokeTask(() => SetSpeedYTask(speed), "SetSpeedY");
        }

        private string SetSpeedYTask(double speed)
        {
            var error = Driver.SetSpeedY(speed);
            if (error != null)
            {
                // do not write to CurrentSpeedY because it is only queried periodically and the state may be different now
                ClearXYZStageStatus();
                return error;
            }
            // Only the Y speed is updated. The X and Z values remain as they were.
            CurrentSpeedY = speed;
            return error;
        }

        public DeviceTaskResult SetSpeedZ(double speed)
        {
            return InvokeTask(() => SetSpeedZTask(speed), "SetSpeedZ");
        }

        private string SetSpeedZTask(double speed)
        {
            var error = Driver.SetSpeedZ(speed);
            if (error != null)
            {
                // do not write to CurrentSpeedZ because it is only queried periodically and the state may be different now
                ClearXYZStageStatus();
                return error;
            }
            // Only the Z speed is updated. The X and Y values remain as they were.
            CurrentSpeedZ = speed;
            return error;
        }
    }
}
