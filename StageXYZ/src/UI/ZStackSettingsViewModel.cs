/*
 * Edits a Z-stack's step size and number of planes as text, and shows the resulting range, (planes
 * - 1) × step, while both texts are valid. Both values are validated with
 * Number.ValidateArithmetic. The model's permissions decide, through CanEditStep and
 * CanEditPlanes, which of the two values SaveToModel writes back.
 */
using SoftwareCommon.UI.UserSettings;
using StageXYZ.Models.Settings;

using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;
using System;
using SoftwareCommon.Utilities;
using System.Collections.Generic;

namespace StageXYZ.UI
{
    public class ZStackSettingsViewModel : UserSettingsItemViewModel<ZStackUserSettings>
    {
        private string _stepEdit;
        private string _planesEdit;
        private bool _canEditStep;
        private bool _canEditPlanes;

        public ZStackSettingsViewModel(ZStackUserSettings model, AppServices services) : base(model, services)
        {
            RegisterProperty("StepEdit", ValidateStepEdit, new List<ViewModelCommand>() { SaveCommand });
            RegisterProperty("PlanesEdit", ValidatePlanesEdit, new List<ViewModelCommand>() { SaveCommand });
        }

        public string StepEdit
        {
            get { return _stepEdit; }

            set
            {

                if (_stepEdit == value)
                {
                    return;
                }

                SetEditionProperty(nameof(StepEdit), ref _stepEdit, value);
                // Range is derived from both texts, so every change to either text raises a
                // notification for it.
                OnPropertyChanged("Range");
            }
        }

        public string PlanesEdit
        {
            get { return _planesEdit; }

            set
            {

                if (_planesEdit == value)
                {
                    return;
                }

                SetEditionProperty(nameof(PlanesEdit), ref _planesEdit, value);
                OnPropertyChanged("Range");
            }
        }

        public string Range
        {
            get
            {
                string result = null;
                if (ValidatePlanesEdit() == null && ValidateStepEdit() == null)
                {
                    // For example, 11 planes with a 2.5 µm step give (11 - 1) × 2.5 = 25, and a
                    // single plane gives 0. Range is null whenever either text fails validation.
                    result = Convert.ToString((Number.ParseIntArithmetic(_planesEdit) - 1) * Number.ParseDoubleArithmetic(_stepEdit));
                }

                return result;
            }
        }

        public bool CanEditStep
        {
            get { return _canEditStep; }

            set
            {
                if (_canEditStep == value)
                {
                    return;
                }

                SetProperty(nameof(CanEditStep), ref _canEditStep, value);
            }
        }

        public bool CanEditPlanes
        {
            get { return _canEditPlanes; }

            set
            {
                if (_canEditPlanes == value)
                {
                    return;
                }

                SetProperty(nameof(CanEditPlanes), ref _canEditPlanes, value);
            }
        }

        protected override void SaveToModel()
        {
            // Frozen properties are left unchanged in the model. Both flags start false, so
            // nothing is written until OnModelPermissionChanged has set them.
            if (CanEditStep)
            {
                Model.Step = Number.ParseDoubleArithmetic(StepEdit);
            }

            if (CanEditPlanes)
            {
                Model.Planes = Number.ParseIntArithmetic(PlanesEdit);
            }

            base.SaveToModel();
        }

        protected override void LoadModelToEdition()
        {
            StepEdit = string.Format("{0:0.###}", Model.Step);
            PlanesEdit = Convert.ToString(Model.Planes);

            base.LoadModelToEdition();
        }

        public string ValidateStepEdit()
        {
            string result;
            // The step is limited to 0 through 100, with the µm unit.
            result = Number.ValidateArithmetic(_stepEdit, "µm", 3, minValue: 0, maxValue: 100);
            if (result != null)
            {
                return result;
            }

            return null;
        }

        public string ValidatePlanesEdit()
        {
            string result;
            // Planes must lie between 1 and 10000, which keeps planes - 1 in Range non-negative.
            result = Number.ValidateArithmetic(_planesEdit, "", 0, minValue: 1, maxValue: 10000);
            if (result != null)
            {
                return result;
            }

            return null;
        }

        protected override void OnModelPermissionChanged()
        {
            // A property that the model reports as frozen cannot be edited, and SaveToModel skips
            // it.
            CanEditStep = !Model.IsPropertyFrozen(nameof(Model.Step));
            CanEditPlanes = !Model.IsPropertyFrozen(nameof(Model.Planes));
            base.OnModelPermissionChanged();
        }
    }
}
