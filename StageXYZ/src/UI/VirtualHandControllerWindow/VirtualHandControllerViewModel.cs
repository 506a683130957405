/*
 * Drives an on-screen stage jog pad: six commands move the stage one step in either direction on
 * X, Y or Z. Step sizes are picked from a fixed table through their text labels. Update takes the
 * device's current position, and whenever that position or any step size has changed it re-checks
 * each command's target one step away with the device's range check. It then enables or disables
 * each command under the PositionValidSource tag. Move uses the position stored by the last Update
 * and only starts a move when the device status is Ready.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using MicroscopeCommon.Services.Devices;
using SoftwareCommon.UI.Core;

namespace StageXYZ.UI.VirtualHandControllerWindow
{
    public class VirtualHandControllerViewModel : BaseViewModel
    {
        #region Static

        /// <summary>
        /// Step sizes in µm. AvailableStepsLabels holds one label per entry at the same index, and
        /// that shared index maps labels to values in both directions.
        /// </summary>
        private static readonly ReadOnlyCollection<double> AvailableSteps;
        public static readonly ReadOnlyCollection<string> AvailableStepsLabels;
        /// <summary>
        /// Both defaults must be present in AvailableSteps. The constructor looks them up with
        /// IndexOf, and a missing value gives -1 and an out-of-range exception.
        /// </summary>
        private const double DefaultStepXY = 20;
        private const double DefaultStepZ = 5;

        private const string PositionValidSource = "PositionValidCheck";
        private const string DeviceReadySource = "DeviceReadyCheck";

        static VirtualHandControllerViewModel()
        {
            AvailableSteps = new List<double> {0.1, 0.2, 0.5, 1, 2, 5, 10, 20, 50, 100, 200}.AsReadOnly();
            var availableStepsLabels = new List<string>();
            foreach (var step in AvailableSteps)
            {
                // Labels are built from the same values, e.g. 0.5 becomes "0.5µm" and 20 becomes
                // "20µm".
                availableStepsLabels.Add(string.Format("{0}µm", step));
            }
            AvailableStepsLabels = availableStepsLabels.AsReadOnly();
        }
        #endregion

        private readonly Services.Devices.StageXYZDevice _stageDevice;

        public VirtualHandControllerViewModel(Services.Devices.StageXYZDevice device)
        {
            _stageDevice = device;
            // 20 sits at index 7 and 5 at index 5, so X and Y start at "20µm" and Z at "5µm".
            // Setting the labels through their setters also fills the numeric step sizes.
            var stepSizeXYLabel = AvailableStepsLabels[AvailableSteps.IndexOf(DefaultStepXY)];
            var stepSizeZLabel = AvailableStepsLabels[AvailableSteps.IndexOf(DefaultStepZ)];
            StepSizeXLabel = stepSizeXYLabel;
            StepSizeYLabel = stepSizeXYLabel;
            StepSizeZLabel = stepSizeZLabel;

            MoveXDecreaseCommand = new ViewModelCommand(MoveXDecrease);
            MoveXIncreaseCommand = new ViewModelCommand(MoveXIncrease);
            MoveYDecreaseCommand = new ViewModelCommand(MoveYDecrease);
            MoveYIncreaseCommand = new ViewModelCommand(MoveYIncrease);
            MoveZDecreaseCommand = new ViewModelCommand(MoveZDecrease);
            MoveZIncreaseCommand = new ViewModelCommand(MoveZIncrease);
        }

        private double StepSizeX { get; set; }
        private double StepSizeY { get; set; }
        private double StepSizeZ { get; set; }

        private Tuple<double, double, double> _stagePosition;
        /// <summary>
        /// Set whenever the position or a step size changes, so that the next Update re-evaluates
        /// the commands. It starts true so the first Update always does this.
        /// </summary>
        private bool _needToCheckPosition = true;
        private string _stepSizeXLabel;
        private string _stepSizeYLabel;
        private string _stepSizeZLabel;

        public string StepSizeXLabel
        {
            get => _stepSizeXLabel;
            set
            {
                if (_stepSizeXLabel == value)
                {
                    return;
                }

                SetProperty(nameof(StepSizeXLabel), ref _stepSizeXLabel, value);
                // The label must be one of AvailableStepsLabels; any other text makes
                // GetStepFromLabel index with -1 and throw.
                StepSizeX = GetStepFromLabel(value);
                _needToCheckPosition = true;
            }
        }

        public string StepSizeYLabel
        {
            get => _stepSizeYLabel;
            set
            {
                if (_stepSizeYLabel == value)
                {
                    return;
                }

                SetProperty(nameof(StepSizeYLabel), ref _stepSizeYLabel, value);
                StepSizeY = GetStepFromLabel(value);
                _needToCheckPosition = true;
            }
        }

        public string StepSizeZLabel
        {
            get => _stepSizeZLabel;
            set
            {
                if (_stepSizeZLabel == value)
                {
                    return;
                }

                SetProperty(nameof(StepSizeZLabel), ref _stepSizeZLabel, value);
                StepSizeZ = GetStepFromLabel(value);
                _needToCheckPosition = true;
            }
        }

        public ViewModelCommand MoveXDecreaseCommand { get; }
        public ViewModelCommand MoveXIncreaseCommand { get; }
        public ViewModelCommand MoveYDecreaseCommand { get;  }
        public ViewModelCommand MoveYIncreaseCommand { get;  }
        public ViewModelCommand MoveZDecreaseCommand { get; }
        public ViewModelCommand MoveZIncreaseCommand { get; }

        public void Update()
        {
            //Validate position has changed
            Tuple<double, double, double> position = null;
            if (_stageDevice.CurrentPositionX != null
                & _stageDevice.CurrentPositionY != null
                && _stageDevice.CurrentPositionZ != null)
            {
                position = new Tuple<double, double, double>((double) _stageDevice.CurrentPositionX,
                    (double) _stageDevice.CurrentPositionY, (double) _stageDevice.CurrentPositionZ);
            }

            // True when no position was stored yet or the new one differs. When both are null the
            // flag is set on every call, so the disabled state is re-applied each time.
            if (_stagePosition?.Equals(position) != true)
            {
                _stagePosition = position;
                _needToCheckPosition = true;
            }

            //Validate commands
            if (_needToCheckPosition)
            {
                // Cleared before the checks, so while the position and steps stay unchanged, later
                // calls skip all device validation.
                _needToCheckPosition = false;
                //Current position is invalid
                if (position == null)
                {
                    // Without a full position no move target can be computed, so all six commands
                    // are disabled.
                    MoveXDecreaseCommand.Disable(PositionValidSource);
                    MoveXIncreaseCommand.Disable(PositionValidSource);
                    MoveYDecreaseCommand.Disable(PositionValidSource);
                    MoveYIncreaseCommand.Disable(PositionValidSource);
                    MoveZDecreaseCommand.Disable(PositionValidSource);
                    MoveZIncreaseCommand.Disable(PositionValidSource);
                    return;
                }

                double positionX = position.Item1;
                double positionY = position.Item2;
                double positionZ = position.Item3;

                // Two copies of the position are needed. The first is offset by +step and decides
                // the Decrease commands; the second is offset by -step and decides the Increase
                // commands, matching the inverted signs used in Move.
                double positionX2 = position.Item1;
                double positionY2 = position.Item2;
                double positionZ2 = position.Item3;

                _stageDevice.ComputePositionWithOffset(ref positionX, ref positionY, ref positionZ, StepSizeX, StepSizeY,
                    StepSizeZ);
                _stageDevice.ComputePositionWithOffset(ref positionX2, ref positionY2, ref positionZ2, -StepSizeX,
                    -StepSizeY, -StepSizeZ);

                // A non-null validation message means the target one step away is rejected, so
                // that direction is disabled.
                if (_stageDevice.ValidatePositionX(positionX) != null)
                {
                    MoveXDecreaseCommand.Disable(PositionValidSource);
                }
                else
                {
                    MoveXDecreaseCommand.Enable(PositionValidSource);
                }

                if (_stageDevice.ValidatePositionX(positionX2) != null)
                {
                    MoveXIncreaseCommand.Disable(PositionValidSource);
                }
                else
                {
                    MoveXIncreaseCommand.Enable(PositionValidSource);
                }

                if (_stageDevice.ValidatePositionY(positionY) != null)
                {
                    MoveYDecreaseCommand.Disable(PositionValidSource);
                }
                else
                {
                    MoveYDecreaseCommand.Enable(PositionValidSource);
                }

                if (_stageDevice.ValidatePositionY(positionY2) != null)
                {
                    MoveYIncreaseCommand.Disable(PositionValidSource);
                }
                else
                {
                    MoveYIncreaseCommand.Enable(PositionValidSource);
                }

                if (_stageDevice.ValidatePositionZ(positionZ) != null)
                {
                    MoveZDecreaseCommand.Disable(PositionValidSource);
                }
                else
                {
                    MoveZDecreaseCommand.Enable(PositionValidSource);
                }

                if (_stageDevice.ValidatePositionZ(positionZ2) != null)
                {
                    MoveZIncreaseCommand.Disable(PositionValidSource);
                }
                else
                {
                    MoveZIncreaseCommand.Enable(PositionValidSource);
                }
            }
        }

        private void MoveXDecrease()
        {
            Move(-StepSizeX, 0, 0);
        }

        private void MoveXIncrease()
        {
            Move(StepSizeX, 0, 0);
        }

        private void MoveYDecrease()
        {
            Move(0, -StepSizeY, 0);
        }

        private void MoveYIncrease()
        {
            Move(0, StepSizeY, 0);
        }

        private void MoveZDecrease()
        {
            Move(0, 0, -StepSizeZ);
        }

        private void MoveZIncrease()
        {
            Move(0, 0, StepSizeZ);
        }

        /// <summary>
        /// Offsets are negated before ComputePositionWithOffset. For example, MoveXDecrease passes
        /// -20 for a 20 µm step, which becomes +20 here, the same offset Update used to validate
        /// that command.
        /// </summary>
        private void Move(double dx, double dy, double dz)
        {
            // Moves are silently ignored until Update has stored a full position, and while the
            // device is not Ready. The target is computed from the stored position, not read from
            // the device again.
            if (_stagePosition == null)
            {
                return;
            }

            if (_stageDevice.DeviceStatus != DeviceStatus.Ready)
            {
                return;
            }

            double positionX = _stagePosition.Item1;
            double positionY = _stagePosition.Item2;
            double positionZ = _stagePosition.Item3;

            _stageDevice.ComputePositionWithOffset(ref positionX, ref positionY, ref positionZ,
                -dx, -dy, -dz);
            _stageDevice.BeginMoveTo(positionX, positionY, positionZ);
        }


        private double GetStepFromLabel(string label)
        {
            var stepIndex = AvailableStepsLabels.IndexOf(label);
            return AvailableSteps[stepIndex];
        }
    }
}
