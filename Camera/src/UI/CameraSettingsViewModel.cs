/*
 * Edits one saved camera settings entry, holding the crop width, crop height and magnification
 * factor as strings. LoadModelToEdition copies the model into the edit strings. Validators
 * registered in the constructor check the width and height against the sensor size passed in.
 * SaveToModel parses the strings back into the model. Width and height are registered together
 * with SaveCommand. MagFactorEdit is never registered, so this class gives it no validator.
 */
#region Using Directives
using Camera.Models.Settings;

using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.UserSettings;
using SoftwareCommon.Utilities;
using System.Collections.Generic;
#endregion

namespace Camera.UI
{
    public class CameraSettingsViewModel : UserSettingsItemViewModel<CameraUserSettings>
    {
        #region Member Variables
        /// <summary>
        /// Sensor size in pixels, fixed per instance and used as the upper bound for the crop size.
        /// </summary>
        private readonly int _sensorWidth;
        private readonly int _sensorHeight;

        private string _aoiWidthEdit;
        private string _aoiHeightEdit;
        private string _magFactorEdit;
        #endregion

        #region Properties
        public string AOIWidthEdit
        {
            get { return _aoiWidthEdit; }
            set
            {
                // An equal value returns early, so SetEditionProperty is reached only on a real
                // change.
                if (_aoiWidthEdit == value) return;
                SetEditionProperty(nameof(AOIWidthEdit), ref _aoiWidthEdit, value);
            }
        }

        public string AOIHeightEdit
        {
            get { return _aoiHeightEdit; }
            set
            {
                if (_aoiHeightEdit == value) return;
                SetEditionProperty(nameof(AOIHeightEdit), ref _aoiHeightEdit, value);
            }
        }

        public string MagFactorEdit
        {
            get { return _magFactorEdit; }
            set
            {
                if (_magFactorEdit == value) return;
                SetEditionProperty(nameof(MagFactorEdit), ref _magFactorEdit, value);
            }
        }
        #endregion

        #region Constructors
        public CameraSettingsViewModel(CameraUserSettings model, AppServices services, int sensorWidth, int sensorHeight) : base(model, services)
        {
            // Variables
            _sensorWidth = sensorWidth;
            _sensorHeight = sensorHeight;

            // Register properties for observers
            RegisterProperty(nameof(AOIWidthEdit), ValidateAOIWidthEdit, new List<ViewModelCommand>() { SaveCommand });
            RegisterProperty(nameof(AOIHeightEdit), ValidateAOIHeightEdit, new List<ViewModelCommand>() { SaveCommand });
        }
        #endregion

        #region Methods
        protected override void SaveToModel()
        {
            // Save edition to model
            Model.AOIWidth = int.Parse(AOIWidthEdit);
            Model.AOIHeight = int.Parse(AOIHeightEdit);
            Model.MagFactor = Number.ParseDouble(MagFactorEdit);

            // Call base function to mark this object as not dirty
            base.SaveToModel();
        }

        protected override void LoadModelToEdition()
        {
            // Set edition properties
            AOIWidthEdit = Model.AOIWidth.ToString();
            AOIHeightEdit = Model.AOIHeight.ToString();
            // Formatted with two decimals in the current culture, so 1.5 shows as 1.50, the same
            // format CameraViewModel uses for its MagFactors list.
            MagFactorEdit = Model.MagFactor.ToString("F2");

            // Call base function to mark this object as not dirty
            base.LoadModelToEdition();
        }

        private string ValidateAOIWidthEdit()
        {
            // Validate number
            var error = Number.Validate(AOIWidthEdit, "", 0, 1, _sensorWidth, false);
            // An error from Number.Validate, which is given 1 and the sensor width as bounds, is
            // returned first; the check below then rejects a width above the sensor, for example
            // 2100 on a 2048-pixel-wide sensor.
            if (error != null) return error;

            if (int.Parse(AOIWidthEdit) > _sensorWidth)
            {
                return "Crop region is larger than camera sensor.";
            }

            return null;
        }

        private string ValidateAOIHeightEdit()
        {
            // Validate number
            var error = Number.Validate(AOIHeightEdit, "", 0, 1, _sensorHeight, false);
            if (error != null) return error;

            // Same rule as the width, checked against the sensor height.
            if (int.Parse(AOIHeightEdit) > _sensorHeight)
            {
                return "Crop region is larger than camera sensor.";
            }

            return null;
        }
        #endregion
    }
}
