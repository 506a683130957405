/*
 * Edits the X, Y and Z coordinates of a PositionUserSettings model as text in micrometres and can
 * fill them from the stage's live position. Each text setter stores the text and runs its
 * validator, which checks the number syntax and then the stage device's range check. Only when
 * that passes does the setter update the matching double, which SaveToModel later copies into the
 * model. Update polls the device and enables the three capture commands only while all three
 * current coordinates are known. Those commands call UpdateCenter, which validates the captured
 * axes, writes their texts, saves and then calls the device's StageAtPosition with the model name.
 */
using System;
using MicroscopeCommon.Services;
using StageXYZ.Models.Settings;
using SoftwareCommon.UI.Core;
using SoftwareCommon.Utilities;
using SoftwareCommon.Services;

namespace StageXYZ.UI.PositionSettings
{
    public class CenterXYZEditorViewModel : BaseEditionViewModel<PositionUserSettings>
    {
        private readonly AppServices _services;
        private readonly Services.Devices.StageXYZDevice _stageXYZDevice;

        public CenterXYZEditorViewModel(PositionUserSettings model, AppServices services, Services.Devices.StageXYZDevice stageXYZDevice) : base(model)
        {
            _services = services;
            _stageXYZDevice = stageXYZDevice;
            UpdateXYZCenterCommand = new ViewModelCommand(UpdateXYZCenter);
            UpdateXYCenterCommand = new ViewModelCommand(UpdateXYCenter);
            UpdateZCenterCommand = new ViewModelCommand(UpdateZCenter);

            // Each text property is registered with its own validator; the validators read the
            // backing text fields, not the parsed double values.
            RegisterProperty(nameof(PositionXEditText), ValidatePositionXEdit);
            RegisterProperty(nameof(PositionYEditText), ValidatePositionYEdit);
            RegisterProperty(nameof(PositionZEditText), ValidatePositionZEditText);
        }

        public ViewModelCommand UpdateXYZCenterCommand { get; }
        public ViewModelCommand UpdateXYCenterCommand { get; }
        public ViewModelCommand UpdateZCenterCommand { get; }

        public RangeXYEditorViewModel RangeXYEditor { get; set; }

        public RangeZEditorViewModel RangeZEditor { get; set; }

        private double _positionXEdit;
        private string _positionXEditText;

        public double PositionXEdit
        {
            get { return _positionXEdit; }

            private set
            {

                // An equal value returns before SetProperty, so re-entering text that parses to
                // the same number changes nothing here.
                if (_positionXEdit == value)
                {
                    return;
                }

                SetProperty(nameof(PositionXEdit), ref _positionXEdit, value);
            }
        }

        public string PositionXEditText
        {
            get { return _positionXEditText; }

            set
            {
                if (_positionXEditText == value)
                {
                    return;
                }

                // The text is stored before validation because ValidatePositionXEdit reads
                // _positionXEditText. Invalid text stays in the field but leaves PositionXEdit at
                // the last valid number, e.g. typing "abc" after "12.5" keeps PositionXEdit at
                // 12.5.
                SetEditionProperty(nameof(PositionXEditText), ref _positionXEditText, value);

                if (ValidatePositionXEdit() == null)
                {
                    PositionXEdit = Number.ParseDoubleArithmetic(PositionXEditText);
                }
            }
        }

        private double _positionYEdit;
        private string _positionYEditText;

        public double PositionYEdit
        {
            get { return _positionYEdit; }

            private set
            {

                if (_positionYEdit == value)
                {
                    return;
                }

                SetProperty(nameof(PositionYEdit), ref _positionYEdit, value);
            }
        }

        public string PositionYEditText
        {
            get { return _positionYEditText; }

            set
            {
                if (_positionYEditText == value)
                {
                    return;
                }

                SetEditionProperty(nameof(PositionYEditText), ref _positionYEditText, value);

                if (ValidatePositionYEdit() == null)
                {
                    PositionYEdit = Number.ParseDoubleArithmetic(PositionYEditText);
                }
            }
        }

        private double _positionZEdit;
        private string _positionZEditText;

        public double PositionZEdit
        {
            get { return _positionZEdit; }

            private set
            {

                if (_positionZEdit == value)
                {
                    return;
                }

                SetProperty(nameof(PositionZEdit), ref _positionZEdit, value);
            }
        }

        public string PositionZEditText
        {
            get { return _positionZEditText; }


            set
            {
                if (_positionZEditText == value)
                {
                    return;
                }

                SetEditionProperty(nameof(PositionZEditText), ref _positionZEditText, value);

                if (ValidatePositionZEditText() == null)
                {
                    PositionZEdit = Number.ParseDoubleArithmetic(PositionZEditText);
                }
            }
        }

        /// <summary>
        /// Last full stage position seen by Update, or null while any axis is unknown; UpdateCenter
        /// captures from this snapshot rather than asking the device again.
        /// </summary>
        private Tuple<double, double, double> _stagePosition;

        public override void Update()
        {
            base.Update();
            
            // The tuple is built only when the device reports all three axes, so a partly known
            // position counts as unknown.
            Tuple<double, double, double> position = null;
            if (_stageXYZDevice.CurrentPositionX != null 
                & _stageXYZDevice.CurrentPositionY != null 
                && _stageXYZDevice.CurrentPositionZ != null)
            {
                position = new Tuple<double, double, double>((double)_stageXYZDevice.CurrentPositionX,(double)_stageXYZDevice.CurrentPositionY, (double)_stageXYZDevice.CurrentPositionZ);
            }


            // True when the stored position is null or differs from the new one. For example, null
            // followed by null re-applies the disabled state on every call, while (1,2,3) followed
            // by (1,2,3) skips the command updates.
            if (_stagePosition?.Equals(position) != true)
            {
                _stagePosition = position;
                var canUpdatePosition = _stagePosition != null;
                UpdateXYZCenterCommand.SetEnable(canUpdatePosition);
                UpdateXYCenterCommand.SetEnable(canUpdatePosition);
                UpdateZCenterCommand.SetEnable(canUpdatePosition);
            }
        }

        protected override void SaveToModel()
        {
            Model.PositionX = PositionXEdit;
            Model.PositionY = PositionYEdit;
            Model.PositionZ = PositionZEdit;

            base.SaveToModel();
        }

        protected override void LoadModelToEdition()
        {
            // The "0.###" format keeps at most three decimals, so a model value of 12.34567
            // becomes "12.346", and the setter parses that back to 12.346 rather than the model's
            // exact value.
            PositionXEditText = string.Format("{0:0.###}", Model.PositionX);
            PositionYEditText = string.Format("{0:0.###}", Model.PositionY);
            PositionZEditText = string.Format("{0:0.###}", Model.PositionZ);

            base.LoadModelToEdition();
        }

        private void UpdateXYZCenter()
        {
            UpdateCenter(true, true);
        }

        private void UpdateXYCenter()
        {
            UpdateCenter(true, false);
        }

        private void UpdateZCenter()
        {
            UpdateCenter(false, true);
        }


        /// <summary>
        /// The flags select which axes to capture: XYZ passes (true, true), XY passes (true, false)
        /// and Z passes (false, true). Nothing happens before Update has stored a full stage
        /// position.
        /// </summary>
        private void UpdateCenter(bool setXY, bool setZ)
        {
            if (_stagePosition == null)
            {
                return;
            }

            string xValidation = null;
            string yValidation = null;
            string zValidation = null;

            if (setXY)
            {
                xValidation = _stageXYZDevice.ValidatePositionX(_stagePosition.Item1);
            }

            if (setXY)
            {
                yValidation = _stageXYZDevice.ValidatePositionY(_stagePosition.Item2);
            }

            if (setZ)
            {
                zValidation = _stageXYZDevice.ValidatePositionZ(_stagePosition.Item3);
            }

            // The first failing axis in X, Y, Z order supplies the message. If any selected axis
            // fails, no text is changed and nothing is saved.
            string validationMessage = xValidation ?? yValidation ?? zValidation;
            if (validationMessage != null)
            {
                _services.PromptService.ShowError("Update position: Can't update position. " + validationMessage);
                return;
            }

            if (setXY)
            {
                // Texts go through the property setters, so each captured value is validated again
                // and parsed into the double that SaveToModel reads.
                PositionXEditText = string.Format("{0:0.###}", _stagePosition.Item1);
                PositionYEditText = string.Format("{0:0.###}", _stagePosition.Item2);
            }

            if (setZ)
            {
                PositionZEditText = string.Format("{0:0.###}", _stagePosition.Item3);
            }

            // The edits are saved first; the device then receives only Model.Name, not the
            // coordinates.
            Save();
            _stageXYZDevice.StageAtPosition(Model.Name);
        }

        /// <summary>
        /// Runs in two stages: Number.ValidateArithmetic checks the text with the µm unit, and only
        /// parsable text is checked against the device's X limits. Null means valid.
        /// </summary>
        private string ValidatePositionXEdit()
        {
            var validationResult = Number.ValidateArithmetic(_positionXEditText, "µm");
            if (validationResult != null)
            {
                return validationResult;
            }

            var position = Number.ParseDoubleArithmetic(_positionXEditText);
            return _stageXYZDevice.ValidatePositionX(position);
        }

        private string ValidatePositionYEdit()
        {
            var validationResult = Number.ValidateArithmetic(_positionYEditText, "µm");
            if (validationResult != null)
            {
                return validationResult;
            }

            var position = Number.ParseDoubleArithmetic(_positionYEditText);
            return _stageXYZDevice.ValidatePositionY(position);
        }

        private string ValidatePositionZEditText()
        {
            var validationResult = Number.ValidateArithmetic(_positionZEditText, "µm");
            if (validationResult != null)
            {
                return validationResult;
            }

            var position = Number.ParseDoubleArithmetic(_positionZEditText);
            return _stageXYZDevice.ValidatePositionZ(position);
        }
    }
}
