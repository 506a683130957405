/*
 * Mirrors the stage device's state into change-notifying properties for WPF bindings and turns
 * user commands into device moves and setting changes. Update pulls the positions and speeds, the
 * named position, Z-stack and plane, and the tile overlap and its edit lock from the device, then
 * refreshes both list boxes. Move commands read the selected list box items, start a device task
 * and show any task error through the prompt service. PlaneStep steps one plane up or down. It
 * chooses between a plane number in the selected Z-stack and a plain Z move in microns, depending
 * on where the device reports the stage to be.
 */
using MicroscopeCommon.Models.Settings;
using MicroscopeCommon.Services.Devices;
using MicroscopeCommon.Services.SettingsConverter;
using MicroscopeCommon.UI.Core;
using SoftwareCommon.Resources.Converters;
using SoftwareCommon.Services;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.UserSettings.ListBox;
using StageXYZ.Models.Settings;
using StageXYZ.Services.Devices;
using StageXYZ.UI.PositionSettings;
using System;
using System.Collections.Generic;
using System.Linq;

namespace StageXYZ.UI
{
    public class StageXYZViewModel : DeviceViewModel
    {
        #region Fields

        private StageXYZDevice _stageXYZDevice;
        /// <summary>
        /// The six coordinate and speed fields are null until Update reads them from the device,
        /// and go back to null whenever the device reports no value.
        /// </summary>
        private double? _currentPositionX = null;
        private double? _currentPositionY = null;
        private double? _currentPositionZ = null;
        private double? _currentSpeedX = null;
        private double? _currentSpeedY = null;
        private double? _currentSpeedZ = null;
        /// <summary>
        /// These defaults are the same texts Update falls back to when the device reports null.
        /// </summary>
        private string _currentPosition = "Undefined";
        private string _currentZStack = "N/A";
        private string _currentPlane = "N/A";
        private double _minTileOverlap;
        private bool _canEditMinTileOverlap;

        #endregion
        #region Properties

        public PositionSettingsListBoxViewModel PositionSettingsListBox { get; }
        public UserSettingsListBoxViewModel<ZStackUserSettings, ZStackSettingsViewModel> ZStackSettingsListBox { get; }

        /// <summary>
        /// Two separate manager instances, each built with the same single converter, are handed to
        /// the position and Z-stack list boxes in the constructor.
        /// </summary>
        private static readonly UserSettingsConversionManager PositionSettingsConversionManager = new UserSettingsConversionManager(new List<IUserSettingsConverter>() { new UserSettingsListConverterV2_2_0_0() }.AsReadOnly());
        private static readonly UserSettingsConversionManager ZStackSettingsConversionManager = new UserSettingsConversionManager(new List<IUserSettingsConverter>() { new UserSettingsListConverterV2_2_0_0() }.AsReadOnly());

        /// <summary>
        /// Private because only Update sets it. The setter also raises a change for
        /// CurrentPositionXText, which has no backing field and would otherwise never notify its
        /// bindings.
        /// </summary>
        private double? CurrentPositionX
        {
            get => _currentPositionX;
            set
            {
                // When comparing nullables, null equals null and a number never equals null, so
                // only real changes reach SetProperty.
                if (_currentPositionX == value) return;
                SetProperty<double?>(nameof(CurrentPositionX), ref _currentPositionX, value);
                OnPropertyChanged(nameof(CurrentPositionXText));
            }
        }

        public string CurrentPositionXText
        {
            // Shows up to three decimals with trailing zeros dropped: 12.34567 shows as 12.346µm,
            // 5 as 5µm, and no value as an empty string.
            get => CurrentPositionX is null ? "" : $"{CurrentPositionX:0.###}µm";
        }

        private double? CurrentPositionY
        {
            get => _currentPositionY;
            set
            {
                if (_currentPositionY == value) return;
                SetProperty<double?>(nameof(CurrentPositionY), ref _currentPositionY, value);
                OnPropertyChanged(nameof(CurrentPositionYText));
            }
        }

        public string CurrentPositionYText
        {
            get => CurrentPositionY is null ? "" : $"{CurrentPositionY:0.###}µm";
        }

        private double? CurrentPositionZ
        {
            get => _currentPositionZ;
            set
            {
                if (_currentPositionZ == value) return;
                SetProperty<double?>(nameof(CurrentPositionZ), ref _currentPositionZ, value);
                OnPropertyChanged(nameof(CurrentPositionZText));
            }
        }

        public string CurrentPositionZText
        {
            get => CurrentPositionZ is null ? "" : $"{CurrentPositionZ:0.###}µm";
        }

        /// <summary>
        /// Public so the component's speed menu items can bind their check mark to it.
        /// </summary>
        public double? CurrentSpeedX
        {
            get => _currentSpeedX;
            set
            {
                if (_currentSpeedX == value) return;
                SetProperty<double?>(nameof(CurrentSpeedX), ref _currentSpeedX, value);
            }
        }

        public double? CurrentSpeedY
        {
            get => _currentSpeedY;
            set
            {
                if (_currentSpeedY == value) return;
                SetProperty<double?>(nameof(CurrentSpeedY), ref _currentSpeedY, value);
            }
        }

        public double? CurrentSpeedZ
        {
            get => _currentSpeedZ;
            set
            {
                if (_currentSpeedZ == value) return;
                SetProperty<double?>(nameof(CurrentSpeedZ), ref _currentSpeedZ, value);
            }
        }

        /// <summary>
        /// The name of the stored position the device reports, or Undefined when it reports none.
        /// </summary>
        public string CurrentPosition
        {
            get => _currentPosition;
            set
            {
                if (_currentPosition == value) return;
                SetProperty<string>(nameof(CurrentPosition), ref _currentPosition, value);
            }
        }

        public string CurrentZStack
        {
            get => _currentZStack;
            set
            {
                if (_currentZStack == value) return;
                SetProperty<string>(nameof(CurrentZStack), ref _currentZStack, value);
            }
        }

        public string CurrentPlane
        {
            get => _currentPlane;
            set
            {
                if (_currentPlane == value) return;
                SetProperty<string>(nameof(CurrentPlane), ref _currentPlane, value);
            }
        }

        /// <summary>
        /// Set from the device by Update; the tile overlap menu items mark as checked the entry
        /// whose value equals it.
        /// </summary>
        public double MinTileOverlap
        {
            get => _minTileOverlap;
            set
            {
                if (_minTileOverlap == value) return;
                SetProperty(nameof(MinTileOverlap), ref _minTileOverlap, value);
            }
        }

        /// <summary>
        /// True unless the device reports the MinTileOverlap property as frozen; the tile overlap
        /// menu items bind their enabled state to it.
        /// </summary>
        public bool CanEditMinTileOverlap
        {
            get => _canEditMinTileOverlap;
            set
            {
                if (_canEditMinTileOverlap == value) return;
                SetProperty(nameof(CanEditMinTileOverlap), ref _canEditMinTileOverlap, value);
            }
        }

        public ViewModelCommand MoveTopCommand { get; }
        public ViewModelCommand MoveCenterCommand { get; }
        public ViewModelCommand MoveBottomCommand { get; }
        public ViewModelCommand PlaneUpCommand { get; }
        public ViewModelCommand PlaneDownCommand { get; }
        public ViewModelCommand MoveLoadCommand { get; }
        public ViewModelCommand MoveImagingCommand { get; }
        public ViewModelCommand SetSpeedXCommand { get; }
        public ViewModelCommand SetSpeedYCommand { get; }
        public ViewModelCommand SetSpeedZCommand { get; }
        public ViewModelCommand SetMinTileOverlapCommand { get; }

        #endregion

        #region Methods

        /// <summary>
        /// The list boxes wrap the device's own position and Z-stack settings collections; each
        /// command calls the same-named method below.
        /// </summary>
        public StageXYZViewModel(StageXYZDevice stageXYZDevice, MicroscopeCommon.Services.MicroscopeAppServices services) : base(stageXYZDevice, services)
        {
            _stageXYZDevice = stageXYZDevice;
            PositionSettingsListBox = new PositionSettingsListBoxViewModel(stageXYZDevice.PositionSettings, stageXYZDevice, services, PositionSettingsConversionManager);
            ZStackSettingsListBox = new UserSettingsListBoxViewModel<ZStackUserSettings, ZStackSettingsViewModel>(stageXYZDevice.ZStackSettings, services, ZStackSettingsConversionManager);

            MoveTopCommand = new ViewModelCommand(MoveTop);
            MoveCenterCommand = new ViewModelCommand(MoveCenter);
            MoveBottomCommand = new ViewModelCommand(MoveBottom);
            PlaneUpCommand = new ViewModelCommand(PlaneUp);
            PlaneDownCommand = new ViewModelCommand(PlaneDown);
            MoveLoadCommand = new ViewModelCommand(MoveLoad);
            MoveImagingCommand = new ViewModelCommand(MoveImaging);
            SetSpeedXCommand = new ViewModelCommand(SetSpeedX);
            SetSpeedYCommand = new ViewModelCommand(SetSpeedY);
            SetSpeedZCommand = new ViewModelCommand(SetSpeedZ);
            SetMinTileOverlapCommand = new ViewModelCommand(SetMinTileOverlap);
        }

        /// <summary>
        /// Needs both a selected position and a selected Z-stack; if either is missing, the command
        /// does nothing and shows no message.
        /// </summary>
        public void MoveTop()
        {
            if (PositionSettingsListBox.SelectedItem is null || ZStackSettingsListBox.SelectedItem is null)
                return;

            MoveTop(PositionSettingsListBox.SelectedItem.Name, ZStackSettingsListBox.SelectedItem.Name);
        }

        /// <summary>
        /// Uses only the selected position, so Move is called with no stack or plane.
        /// </summary>
        public void MoveCenter()
        {
            if (PositionSettingsListBox.SelectedItem is null)
                return;

            Move(PositionSettingsListBox.SelectedItem.Name);
        }

        public void MoveBottom()
        {
            if (PositionSettingsListBox.SelectedItem is null || ZStackSettingsListBox.SelectedItem is null)
                return;

            MoveBottom(PositionSettingsListBox.SelectedItem.Name, ZStackSettingsListBox.SelectedItem.Name);
        }

        /// <summary>
        /// Only the returned result's Error is examined; a non-null error is shown with a MoveLoad
        /// prefix.
        /// </summary>
        public void MoveLoad()
        {
            DeviceTaskResult taskResult = _stageXYZDevice.BeginMoveLoad();
            if (taskResult.Error != null)
            {
                Services.PromptService.ShowError($"MoveLoad: {taskResult.Error}");
                return;
            }
        }

        public void MoveImaging()
        {
            DeviceTaskResult taskResult = _stageXYZDevice.BeginMoveImaging();
            if (taskResult.Error != null)
            {
                Services.PromptService.ShowError($"MoveImaging: {taskResult.Error}");
                return;
            }
        }

        public void PlaneUp()
        {
            PlaneStep(1);
        }

        public void PlaneDown()
        {
            PlaneStep(-1);
        }

        public void SetSpeedX(object speed)
        {
            double speedVal;
            try
            {
                speedVal = Convert.ToDouble(speed);
            }
            catch
            {
                return;
            }

            _stageXYZDevice.SetSpeedX(speedVal);
        }

        public void SetSpeedY(object speed)
        {
            double speedVal;
            try
            {
                speedVal = Convert.ToDouble(speed);
            }
            catch
            {
                return;
            }

            _stageXYZDevice.SetSpeedY(speedVal);
        }

        public void SetSpeedZ(object speed)
        {
            double speedVal;
            try
            {
                speedVal = Convert.ToDouble(speed);
            }
            catch
            {
                return;
            }

            _stageXYZDevice.SetSpeedZ(speedVal);
        }

        /// <summary>
        /// Stricter than the speed setters: only a boxed double is accepted, so even an int such as
        /// 10 throws ArgumentException.
        /// </summary>
        public void SetMinTileOverlap(object minTileOverlapObject)
        {
            double minTileOverlap;
            if (minTileOverlapObject is double doubleVal)
            {
                minTileOverlap = doubleVal;
            }
            else
            {
                throw new ArgumentException("Invalid min tile overlap, should be a double.", nameof(minTileOverlapObject));
            }

            _stageXYZDevice.SetMinTileOverlap(minTileOverlap);
        }

        /// <summary>
        /// The base refresh runs first, then each property is copied from the device; the setters'
        /// equality checks mean only changed values raise notifications.
        /// </summary>
        public override void Update()
        {
            base.Update();
            CurrentPositionX = _stageXYZDevice.CurrentPositionX;
            CurrentPositionY = _stageXYZDevice.CurrentPositionY;
            CurrentPositionZ = _stageXYZDevice.CurrentPositionZ;
            CurrentSpeedX = _stageXYZDevice.CurrentSpeedX;
            CurrentSpeedY = _stageXYZDevice.CurrentSpeedY;
            CurrentSpeedZ = _stageXYZDevice.CurrentSpeedZ;
            CurrentPosition = _stageXYZDevice.CurrentPosition ?? "Undefined";
            CurrentZStack = _stageXYZDevice.CurrentZStack ?? "N/A";
            // The plane number is shown as text, or N/A when the device reports no plane.
            CurrentPlane = _stageXYZDevice.CurrentPlane?.ToString() ?? "N/A";
            MinTileOverlap = _stageXYZDevice.MinTileOverlap;
            // The device is asked by property name, so this depends on its frozen-property name
            // matching MinTileOverlap.
            CanEditMinTileOverlap = !_stageXYZDevice.IsPropertyFrozen(nameof(MinTileOverlap));
            PositionSettingsListBox.Update();
            // Besides the list itself, the selected position entry is refreshed too; the Z-stack
            // list has no matching call.
            PositionSettingsListBox.SelectedItem?.Update();
            ZStackSettingsListBox.Update();
        }

        /// <summary>
        /// Each list box starts on its first item, or on none when its list is empty.
        /// </summary>
        public override void SelectStartupSettings()
        {
            //Position
            PositionSettingsListBox.SelectedItem = PositionSettingsListBox.Items.FirstOrDefault();
            //Stack
            ZStackSettingsListBox.SelectedItem = ZStackSettingsListBox.Items.FirstOrDefault();
        }

        /// <summary>
        /// Moves the stage one plane, with step +1 for up and -1 for down. It uses the device's
        /// current position, plane and Z-stack together with the Z-stack selected in the list box.
        /// At most one of three moves is started: a move from the middle into the selected stack, a
        /// move to the neighbouring plane, or a raw Z move in microns.
        /// </summary>
        private void PlaneStep(int step)
        {
            string currPosition = _stageXYZDevice.CurrentPosition;
            int? currPlane = _stageXYZDevice.CurrentPlane;
            string currPlaneStack = _stageXYZDevice.CurrentZStack;

            // Any other step value throws before a move is started.
            if (step != 1 && step != -1)
                throw new ArgumentException("Argument step must be 1 or -1.");

            // With no Z-stack selected nothing happens, not even the micron fallback.
            ZStackUserSettings currStackSelection = ZStackSettingsListBox.SelectedItem?.Model;
            if (currStackSelection == null)
                return;
            // Stays null when the device names no stack or names a stack missing from its
            // settings; in the second case the middle test below fails.
            ZStackUserSettings currPlaneStackFromDevice = null;
            if (currPlaneStack != null)
                currPlaneStackFromDevice = _stageXYZDevice.ZStackSettings.GetItem(currPlaneStack);

            // The middle test holds when the device is at a named position and either reports no
            // stack, or reports a stack with an odd plane count and sits on its centre plane, such
            // as plane 3 of 5. Because && binds tighter than ||, the first two comparisons form
            // one alternative.
            bool stepHasBeenPerformed = false;

            // Check first if we are at symetric middle
            if (currPosition != null && currPlaneStack == null || //We are not at the middle yet
                (currPosition != null && currPlaneStack != null && currPlane.HasValue
                && currPlaneStackFromDevice != null && currPlaneStackFromDevice.Planes % 2 == 1 && currPlane == (currPlaneStackFromDevice.Planes + 1) / 2)) //We are at the middle
            {
                // From the middle, the move goes into the selected stack, which may differ from
                // the device's. An even count has no centre plane: with 4 planes, up goes to plane
                // 3 and down goes to plane 2.
                if (currStackSelection.Planes % 2 == 0 && step == 1)
                {
                    Move(currPosition, currStackSelection.Name, currStackSelection.Planes / 2 + 1);
                }
                if (currStackSelection.Planes % 2 == 0 && step == -1)
                {
                    Move(currPosition, currStackSelection.Name, currStackSelection.Planes / 2);
                }
                if (currStackSelection.Planes % 2 == 1)
                {
                    // With an odd count, the target is one off the centre: with 5 planes, up goes
                    // to plane 4 and down goes to plane 2.
                    Move(currPosition, currStackSelection.Name, (currStackSelection.Planes + 1) / 2 + step);
                }
                stepHasBeenPerformed = true;
            }

            // Then check next plane
            if (currPosition != null && currPlaneStack != null && currPlane.HasValue && currPlaneStack == currStackSelection.Name && !stepHasBeenPerformed &&
                currPlane.Value + step <= currStackSelection.Planes && currPlane.Value + step >= 1)
            {
                // Reached only when the device is already in the selected stack and the next plane
                // lies within 1..Planes. From plane 5 of 5, up fails this test and falls through
                // to the micron move.
                Move(currPosition, currPlaneStack, currPlane.Value + step);
                stepHasBeenPerformed = true;
            }

            // If neither of these cases happened, it means that stage's location is no longer in plane mode, so we use microns
            if (!stepHasBeenPerformed && currStackSelection != null)
            {
                // The Z move is made only when all three coordinates are known; it moves Z by one
                // stack Step per plane, in the direction the plane numbers run (ZStackDirection).
                double? posXMicrons = _stageXYZDevice.CurrentPositionX, posYMicrons = _stageXYZDevice.CurrentPositionY, posZMicrons = _stageXYZDevice.CurrentPositionZ;
                // If any coordinate is unknown, no move is made and no message is shown.
                if (posXMicrons.HasValue && posYMicrons.HasValue && posZMicrons.HasValue)
                {
                    // Example: Z at 100, ZStackDirection 1, step +1 and a stack Step of 2.5 give a
                    // target Z of 97.5, with X and Y unchanged.
                    MoveTo(posXMicrons.Value, posYMicrons.Value, posZMicrons.Value - _stageXYZDevice.ZStackDirection * step * currStackSelection.Step);
                }
            }
        }

        /// <summary>
        /// Leaving stack and plane null requests the position alone; PlaneStep passes both.
        /// </summary>
        private void Move(string position, string stack = null, int? plane = null)
        {
            DeviceTaskResult taskResult = _stageXYZDevice.BeginMove(position, stack, plane);
            if (taskResult.Error != null)
            {
                Services.PromptService.ShowError($"Move: {taskResult.Error}");
                return;
            }
        }

        private void MoveTop(string position, string stack)
        {
            DeviceTaskResult taskResult = _stageXYZDevice.BeginMoveTop(position, stack);
            if (taskResult.Error != null)
            {
                Services.PromptService.ShowError($"MoveTop: {taskResult.Error}");
                return;
            }
        }

        private void MoveBottom(string position, string stack)
        {
            DeviceTaskResult taskResult = _stageXYZDevice.BeginMoveBottom(position, stack);
            if (taskResult.Error != null)
            {
                Services.PromptService.ShowError($"MoveBottom: {taskResult.Error}");
                return;
            }
        }

        /// <summary>
        /// Errors use the same Move prefix as the named-position move, so the message does not tell
        /// the two apart.
        /// </summary>
        private void MoveTo(double x, double y, double z)
        {
            DeviceTaskResult taskResult = _stageXYZDevice.BeginMoveTo(x, y, z);
            if (taskResult.Error != null)
            {
                Services.PromptService.ShowError($"Move: {taskResult.Error}");
                return;
            }
        }

        #endregion
    }
}
