/*
 * Edits one exposure preset through string and boolean copies of its fields. LoadModelToEdition
 * formats the model into the edit properties, the registered validators check the text fields, and
 * SaveToModel parses them back into the model. Only exposure time, range and the two offsets have
 * validators, each registered together with SaveCommand; the two illumination flags are plain
 * booleans. Scans and MLS are neither shown nor written here, so saving keeps whatever values the
 * model already holds.
 */
namespace AcquisitionController.UI
{
    using System;
    using System.Collections.Generic;
    using AcquisitionController.Models.Settings;
    using MicroscopeCommon.Services;
    using SoftwareCommon.UI.Core;
    using SoftwareCommon.UI.UserSettings;
    using SoftwareCommon.Utilities;

    public class ExposureSettingsViewModel : UserSettingsItemViewModel<ExposureUserSettings>
    {
        private string _exposureTimeEdit;
        private string _rangeEdit;
        private bool _illumination1Edit;
        private bool _illumination2Edit;
        private string _offset1Edit;
        private string _offset2Edit;

        public ExposureSettingsViewModel(ExposureUserSettings model, SoftwareCommon.Services.AppServices services) :
            base(model, services)
        {
            // Each text field is registered with its validator and with SaveCommand as a dependent
            // command; the boolean flags are not registered.
            RegisterProperty(nameof(ExposureTimeEdit), ValidateExposureTimeEdit, new List<ViewModelCommand> { SaveCommand });
            RegisterProperty(nameof(RangeEdit), ValidateRangeEdit, new List<ViewModelCommand> { SaveCommand });
            RegisterProperty(nameof(Offset1Edit), ValidateOffset1Edit, new List<ViewModelCommand> { SaveCommand });
            RegisterProperty(nameof(Offset2Edit), ValidateOffset2Edit, new List<ViewModelCommand> { SaveCommand });
        }

        public string ExposureTimeEdit
        {
            get { return _exposureTimeEdit; }
            set
            {
                // Returning early on an unchanged value keeps SetEditionProperty from running for
                // no-op assignments, such as reloading a model whose values match the current
                // edits.
                if (_exposureTimeEdit == value)
                {
                    return;
                }
                SetEditionProperty(nameof(ExposureTimeEdit), ref _exposureTimeEdit, value);
            }
        }

        public string RangeEdit
        {
            get { return _rangeEdit; }
            set
            {
                if (_rangeEdit == value)
                {
                    return;
                }
                SetEditionProperty(nameof(RangeEdit), ref _rangeEdit, value);
            }
        }

        public bool Illumination1Edit
        {
            get { return _illumination1Edit; }
            set
            {
                if (_illumination1Edit == value)
                {
                    return;
                }
                SetEditionProperty(nameof(Illumination1Edit), ref _illumination1Edit, value);
            }
        }

        public bool Illumination2Edit
        {
            get { return _illumination2Edit; }
            set
            {
                if (_illumination2Edit == value)
                {
                    return;
                }
                SetEditionProperty(nameof(Illumination2Edit), ref _illumination2Edit, value);
            }
        }

        public string Offset1Edit
        {
            get { return _offset1Edit; }
            set
            {
                if (_offset1Edit == value)
                {
                    return;
                }
                SetEditionProperty(nameof(Offset1Edit), ref _offset1Edit, value);
            }
        }

        public string Offset2Edit
        {
            get { return _offset2Edit; }
            set
            {
                if (_offset2Edit == value)
                {
                    return;
                }
                SetEditionProperty(nameof(Offset2Edit), ref _offset2Edit, value);
            }
        }

        /// <summary>
        /// Int32.Parse throws on text that is not an integer, so this must run only on edits the
        /// validators accepted; for example, ExposureTimeEdit "25" becomes 25, while "25.5" would
        /// throw.
        /// </summary>
        protected override void SaveToModel()
        {
            Model.ExposureTime = Int32.Parse(ExposureTimeEdit);
            Model.Range = Int32.Parse(RangeEdit);
            Model.Illumination1 = Illumination1Edit;
            Model.Illumination2 = Illumination2Edit;
            Model.Offset1 = Int32.Parse(Offset1Edit);
            Model.Offset2 = Int32.Parse(Offset2Edit);

            base.SaveToModel();
        }

        protected override void LoadModelToEdition()
        {
            // Convert.ToString writes a plain integer, such as -3 as "-3", which Int32.Parse in
            // SaveToModel reads back unchanged.
            ExposureTimeEdit = Convert.ToString(Model.ExposureTime);
            RangeEdit = Convert.ToString(Model.Range);
            Illumination1Edit = Model.Illumination1;
            Illumination2Edit = Model.Illumination2;
            Offset1Edit = Convert.ToString(Model.Offset1);
            Offset2Edit = Convert.ToString(Model.Offset2);

            base.LoadModelToEdition();
        }

        public string ValidateExposureTimeEdit()
        {
            // Exposure time is checked against the bounds 10 and 300 ms; a null result means the
            // text is accepted, and the check-then-return gives the same result as returning
            // Number.Validate directly.
            string error = Number.Validate(ExposureTimeEdit, "ms", 0, 10, 300);
            if (error != null)
            {
                return error;
            }
            return null;
        }
        public string ValidateRangeEdit()
        {
            // Range is checked against 0 and 1000 µm; the model default of 100 lies inside.
            return Number.Validate(RangeEdit, "µm", 0, 0, 1000);
        }

        public string ValidateOffset1Edit()
        {
            // Both offsets share the bounds -50 and 50 µm, so the defaults 3 and -3 pass.
            return Number.Validate(Offset1Edit, "µm", 0, -50, 50);
        }

        public string ValidateOffset2Edit()
        {
            return Number.Validate(Offset2Edit, "µm", 0, -50, 50);
        }
    }
}
