/*
 * Edits one position alignment setting: a Z translation and an enable flag. Enable mirrors the
 * model's saved value and is refreshed in OnModelChanged. EnableEdit holds the value being edited,
 * which only reaches the model on save. Only the Z translation is validated, against a fixed range
 * with no permission bypass.
 */
using System.Collections.Generic;
using IlluminationModule.Models.Settings;
using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.UserSettings;
using SoftwareCommon.Utilities;

namespace IlluminationModule.UI
{
    public class PositionAlignmentSettingsViewModel : UserSettingsItemViewModel<PositionAlignmentUserSettings>
    {
        #region Edition properties

        private string _translationZEdit;

        /// <summary>
        /// Mirrors the saved Model.Enable for display, separate from _enableEdit, which can differ
        /// until saved.
        /// </summary>
        private bool _enable;

        private bool _enableEdit;

        #endregion

        #region Properties

        public string TranslationZEdit
        {
            get { return _translationZEdit; }
            set
            {
                if (_translationZEdit == value) return;
                SetEditionProperty(ref _translationZEdit, value);
            }
        }

        public bool Enable
        {
            get { return _enable; }
            set
            {
                if (_enable == value) return;
                SetProperty(ref _enable, value);
            }
        }

        public bool EnableEdit
        {
            get { return _enableEdit; }
            set
            {
                if (_enableEdit == value) return;
                SetEditionProperty(ref _enableEdit, value);
            }
        }

        #endregion

        public PositionAlignmentSettingsViewModel(PositionAlignmentUserSettings model, AppServices services)
            : base(model, services)
        {
            #region validation

            // EnableEdit is not registered, so it has no validator and does not take part in the
            // SaveCommand's validation.
            RegisterProperty("TranslationZEdit", ValidateTranslationZEdit, new List<ViewModelCommand> { SaveCommand });

            #endregion
        }

        protected override void SaveToModel()
        {
            Model.TranslationZ = TranslationZEdit.ParseDoubleArithmetic();
            // Only here does the edited flag reach the model. Enable itself updates later, through
            // OnModelChanged.
            Model.Enable = EnableEdit;

            base.SaveToModel();
        }

        protected override void LoadModelToEdition()
        {
            TranslationZEdit = Model.TranslationZ.ToString();
            EnableEdit = Model.Enable;

            base.LoadModelToEdition();
        }

        protected override void OnModelChanged()
        {
            // Keeps the displayed Enable in step whenever the model changes, before the base
            // handling runs.
            Enable = Model.Enable;

            base.OnModelChanged();
        }

        #region Validations

        private string ValidateTranslationZEdit()
        {
            // Fixed range of -20 to 20 µm, with no bypass permission check, unlike the
            // illumination settings.
            return _translationZEdit.ValidateArithmetic("µm", 1, -20, 20);
        }

        #endregion
    }
}
