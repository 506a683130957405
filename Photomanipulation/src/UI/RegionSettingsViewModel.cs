/*
 * Edits a RegionUserSettings model through six string fields. LoadModelToEdition copies each model
 * value into its text field, and the user edits that text. Each field is registered with a
 * validator that returns null for acceptable text and a message otherwise, and with SaveCommand.
 * SaveToModel parses the text back into typed model values and then calls the base save.
 */
using Photomanipulation.Models;
using Photomanipulation.Models.Settings;
using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.UserSettings;
using SoftwareCommon.Utilities;
using System;
using System.Collections.Generic;

namespace Photomanipulation.UI
{
    public class RegionSettingsViewModel : UserSettingsItemViewModel<RegionUserSettings>
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="RegionSettingsViewModel"/> class.
        /// </summary>
        /// <param name="model">Input value for model under view model.</param>
        /// <param name="services">Input value for services under view model.</param>
        public RegionSettingsViewModel(RegionUserSettings model, AppServices services) : base(model, services)
        {
            // Each edit property is registered by its nameof string, so renaming a property keeps
            // its registration in step.
            RegisterProperty(nameof(TypeEdit), ValidateTypeEdit, new List<ViewModelCommand>() { SaveCommand });
            RegisterProperty(nameof(WidthEdit), ValidateWidthEdit, new List<ViewModelCommand>() { SaveCommand });
            RegisterProperty(nameof(HeightEdit), ValidateHeightEdit, new List<ViewModelCommand>() { SaveCommand });
            RegisterProperty(nameof(RotationEdit), ValidateRotationEdit, new List<ViewModelCommand>() { SaveCommand });
            RegisterProperty(nameof(ExposureTimeEdit), ValidateExposureTimeEdit, new List<ViewModelCommand>() { SaveCommand });
            RegisterProperty(nameof(RepetitionsEdit), ValidateRepetitionsEdit, new List<ViewModelCommand>() { SaveCommand });
        }

        #endregion Constructors

        #region Variables

        /// <summary>
        /// These fields hold the user's raw text rather than typed values, so input such as "abc"
        /// can sit here while its validator reports a message.
        /// </summary>
        private string _typeEdit;
        private string _widthEdit;
        private string _heightEdit;
        private string _rotationEdit;
        private string _exposureTimeEdit;
        private string _repetitionsEdit;

        #endregion Variables

        #region Properties

        /// <summary>
        /// Gets or sets the type edit.
        /// </summary>
        /// <value>The type edit.</value>
        public string TypeEdit
        {
            get { return _typeEdit; }
            set
            {
                // Returns early when the text is unchanged, so SetEditionProperty is reached only
                // on a real change. The same guard repeats in every edit setter below.
                if (_typeEdit == value) return;
                SetEditionProperty(nameof(TypeEdit), ref _typeEdit, value);
            }
        }
        /// <summary>
        /// Gets or sets the width edit.
        /// </summary>
        /// <value>The width edit.</value>
        public string WidthEdit
        {
            get { return _widthEdit; }
            set
            {
                if (_widthEdit == value) return;
                SetEditionProperty(nameof(WidthEdit), ref _widthEdit, value);
            }
        }
        /// <summary>
        /// Gets or sets the height edit.
        /// </summary>
        /// <value>The height edit.</value>
        public string HeightEdit
        {
            get { return _heightEdit; }
            set
            {
                if (_heightEdit == value) return;
                SetEditionProperty(nameof(HeightEdit), ref _heightEdit, value);
            }
        }
        /// <summary>
        /// Gets or sets the rotation edit.
        /// </summary>
        /// <value>The rotation edit.</value>
        public string RotationEdit
        {
            get { return _rotationEdit; }
            set
            {
                if (_rotationEdit == value) return;
                SetEditionProperty(nameof(RotationEdit), ref _rotationEdit, value);
            }
        }
        /// <summary>
        /// Gets or sets the exposure time edit.
        /// </summary>
        /// <value>The exposure time edit.</value>
        public string ExposureTimeEdit
        {
            get { return _exposureTimeEdit; }
            set
            {
                if (_exposureTimeEdit == value) return;
                SetEditionProperty(nameof(ExposureTimeEdit), ref _exposureTimeEdit, value);
            }
        }
        /// <summary>
        /// Gets or sets the repetitions edit.
        /// </summary>
        /// <value>The repetitions edit.</value>
        public string RepetitionsEdit
        {
            get { return _repetitionsEdit; }
            set
            {
                if (_repetitionsEdit == value) return;
                SetEditionProperty(nameof(RepetitionsEdit), ref _repetitionsEdit, value);
            }
        }

        #endregion Properties

        #region Functions

        /// <summary>
        /// Saves to model.
        /// </summary>
        protected override void SaveToModel()
        {
            // Enum.Parse, Double.Parse and Int32.Parse throw on text they cannot read, so every
            // edit string must be parseable before this runs. Parsing uses the current culture, as
            // Convert.ToString does in LoadModelToEdition. A width of 10.5 therefore shows as
            // "10,5" under a comma-decimal culture and reads back as 10.5.
            Model.Type = (RegionType)Enum.Parse(typeof(RegionType), TypeEdit);
            Model.Width = Double.Parse(WidthEdit);
            Model.Height = Double.Parse(HeightEdit);
            Model.Rotation = Double.Parse(RotationEdit);
            Model.ExposureTime = Int32.Parse(ExposureTimeEdit);
            Model.Repetitions = Int32.Parse(RepetitionsEdit);

            // The base save comes only after all six model fields are assigned. If a parse above
            // throws, it is never reached, but fields assigned before the failing line keep their
            // new values.
            base.SaveToModel();
        }

        /// <summary>
        /// Loads model to edition.
        /// </summary>
        protected override void LoadModelToEdition()
        {
            // Convert.ToString on the enum gives its name, so RegionType.Line becomes "Line",
            // which ValidateTypeEdit and SaveToModel parse back. A fresh model fills Width with
            // "10", ExposureTime with "20" and Repetitions with "10" from the RegionUserSettings
            // constructor.
            TypeEdit = Convert.ToString(Model.Type);
            WidthEdit = Convert.ToString(Model.Width);
            HeightEdit = Convert.ToString(Model.Height);
            RotationEdit = Convert.ToString(Model.Rotation);
            ExposureTimeEdit = Convert.ToString(Model.ExposureTime);
            RepetitionsEdit = Convert.ToString(Model.Repetitions);

            base.LoadModelToEdition();
        }

        #endregion Functions

        #region Validations

        #region ModelEdition
        /// <summary>
        /// Enum.TryParse without ignoreCase is case-sensitive, so "Line" passes and "line" returns
        /// the message. It also accepts a numeric string such as "1", which Enum.Parse in
        /// SaveToModel then reads as Line.
        /// </summary>
        private string ValidateTypeEdit()
        {
            RegionType temp;
            if (!Enum.TryParse(TypeEdit, out temp)) return "Not supported region type.";
            return null;
        }
        private string ValidateWidthEdit()
        {
            // Checking is handed to Number.Validate with the text, a unit label and three numbers.
            // Its result is returned unchanged as this property's error.
            return Number.Validate(WidthEdit, "μm", 1, 0, 200);
        }
        private string ValidateHeightEdit()
        {
            return Number.Validate(HeightEdit, "μm", 1, 0, 200);
        }
        private string ValidateRotationEdit()
        {
            return Number.Validate(RotationEdit, "μm", 0, 0, 179);
        }
        /// <summary>
        /// Model.ExposureTime and Model.Repetitions are ints read with Int32.Parse on save, so text
        /// such as "20.5" must not reach SaveToModel.
        /// </summary>
        private string ValidateExposureTimeEdit()
        {
            return Number.Validate(ExposureTimeEdit, "ms", 0, 5, 300);
        }
        private string ValidateRepetitionsEdit()
        {
            return Number.Validate(RepetitionsEdit, "", 0, 1, 10);
        }

        #endregion ModelEdition

        #endregion Validations
    }
}
