/*
 * Edits a stored filter entry's position as text. The edit field is filled from the model when
 * loaded, is registered with ValidatePosition and the save command, and is parsed back into the
 * model on save.
 */
using System;
using System.Collections.Generic;
using FilterWheel.Models;
using SoftwareCommon.Services;
using SoftwareCommon.UI.UserSettings;
using SoftwareCommon.Utilities;

namespace FilterWheel.UI {
    public class FilterSettingsViewModel : UserSettingsItemViewModel<FilterUserSettings> {
        private string _positionEdit;

        public FilterSettingsViewModel(FilterUserSettings model, AppServices services) : base(model, services) {
            RegisterProperty("PositionEdit", ValidatePosition, new List<SoftwareCommon.UI.Core.ViewModelCommand> { SaveCommand });
        }

        public string PositionEdit {
            get { return _positionEdit; }
            set {
                if (_positionEdit == value) { return; }
                SetEditionProperty("PositionEdit", ref _positionEdit, value);
            }
        }

        protected override void SaveToModel() {
            // int.Parse throws FormatException on text that is not a whole number.
            Model.Position = int.Parse(PositionEdit);
            base.SaveToModel();
        }

        protected override void LoadModelToEdition() {
            PositionEdit = Convert.ToString(Model.Position);
            base.LoadModelToEdition();
        }

        private string ValidatePosition() {
            // Its return value is the check registered for PositionEdit in the constructor.
            return Number.Validate(PositionEdit, "", 0, 0, 6, false);
        }
    }
}
