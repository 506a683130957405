/*
 * Edits one illumination user setting. There are six string edit fields: branch, two translations
 * along X and Y, a Z translation and two rotations. Each is registered with a validator and the
 * SaveCommand, loaded from the model as text and parsed back on save. All validators except the
 * branch one drop their min/max bounds when the bypass permission is granted. Update watches that
 * permission and revalidates everything only when it changes.
 */
using System.Collections.Generic;
using SoftwareCommon.Services;
using IlluminationModule.Models.Settings;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.UserSettings;
using SoftwareCommon.Utilities;

namespace IlluminationModule.UI
{
    /// <summary>
    /// ViewModel of IlluminationSettings
    /// </summary>
    public class IlluminationSettingsViewModel : UserSettingsItemViewModel<IlluminationUserSettings>
    {
        /// <summary>
        /// Permission key shared with the component's service menu item, which toggles it, and with
        /// this class's validators, which read it.
        /// </summary>
        public const string BypassMinMaxValidationPermission = "IlluminationSettings_ByPassMinMaxValidation";
        private readonly AppServices _services;
        /// <summary>
        /// Starts false, so the first Update only triggers ValidateAll if the permission is already
        /// granted by then.
        /// </summary>
        private bool _hasBypassMinMaxValidationPermission;

        #region Edit properties

        private string _branchEdit;
        private string _translationXEdit;
        private string _rotationXEdit;
        private string _translationYEdit;
        private string _translationZEdit;
        private string _rotationZEdit;

        #endregion

        #region Properties

        public string BranchEdit
        {
            get { return _branchEdit; }
            set
            {
                if (_branchEdit == value) return;
                SetEditionProperty(ref _branchEdit, value);
            }
        }

        public string TranslationXEdit
        {
            get { return _translationXEdit; }
            set
            {
                if (_translationXEdit == value) return;
                SetEditionProperty(ref _translationXEdit, value);
            }
        }

        public string RotationXEdit
        {
            get { return _rotationXEdit; }
            set
            {
                if (_rotationXEdit == value) return;
                SetEditionProperty(ref _rotationXEdit, value);
            }
        }

        public string TranslationYEdit
        {
            get { return _translationYEdit; }
            set
            {
                if (_translationYEdit == value) return;
                SetEditionProperty(ref _translationYEdit, value);
            }
        }

        public string TranslationZEdit
        {
            get { return _translationZEdit; }
            set
            {
                if (_translationZEdit == value) return;
                SetEditionProperty(ref _translationZEdit, value);
            }
        }

        public string RotationZEdit
        {
            get { return _rotationZEdit; }
            set
            {
                if (_rotationZEdit == value) return;
                SetEditionProperty(ref _rotationZEdit, value);
            }
        }

        #endregion

        public IlluminationSettingsViewModel(IlluminationUserSettings model, AppServices services)
            : base(model, services)
        {
            _services = services;
            #region validation

            // Each edit property is registered by name, together with its validator and the
            // SaveCommand. The names must match the property names exactly.
            RegisterProperty("BranchEdit", ValidateBranchEdit, new List<ViewModelCommand> { SaveCommand });
            RegisterProperty("TranslationXEdit", ValidateTranslationXEdit, new List<ViewModelCommand> { SaveCommand });
            RegisterProperty("RotationXEdit", ValidateRotationXEdit, new List<ViewModelCommand> { SaveCommand });
            RegisterProperty("TranslationYEdit", ValidateTranslationYEdit, new List<ViewModelCommand> { SaveCommand });
            RegisterProperty("TranslationZEdit", ValidateTranslationZEdit, new List<ViewModelCommand> { SaveCommand });
            RegisterProperty("RotationZEdit", ValidateRotationZEdit, new List<ViewModelCommand> { SaveCommand });

            #endregion
        }

        /// <summary>
        /// The update is always called (like the UpdatePermission) => We test specific value to avoid useless ValidateAll 
        /// </summary>
        public override void Update()
        {
            base.Update();

            var hasPermission = _services.PermissionManager.HasPermission(BypassMinMaxValidationPermission);
            // The ValidateAll is called only when the value change
            if (hasPermission != _hasBypassMinMaxValidationPermission)
            {
                _hasBypassMinMaxValidationPermission = hasPermission;
                ValidateAll();
            }
        }

        protected override void SaveToModel()
        {
            // int.Parse throws on text that is not an integer, so this relies on the branch
            // validator having rejected such text before a save.
            Model.Branch = int.Parse(BranchEdit);
            Model.TranslationX = TranslationXEdit.ParseDoubleArithmetic();
            Model.RotationX = RotationXEdit.ParseDoubleArithmetic();
            Model.TranslationY = TranslationYEdit.ParseDoubleArithmetic();
            Model.TranslationZ = TranslationZEdit.ParseDoubleArithmetic();
            Model.RotationZ = RotationZEdit.ParseDoubleArithmetic();

            // The model fields are written before the base save runs.
            base.SaveToModel();
        }

        protected override void LoadModelToEdition()
        {
            // Numbers are turned back into text with the default ToString. The base load runs
            // after all six fields are set.
            BranchEdit = Model.Branch.ToString();
            TranslationXEdit = Model.TranslationX.ToString();
            RotationXEdit = Model.RotationX.ToString();
            TranslationYEdit = Model.TranslationY.ToString();
            TranslationZEdit = Model.TranslationZ.ToString();
            RotationZEdit = Model.RotationZ.ToString();

            base.LoadModelToEdition();
        }

        #region Validations

        private string ValidateBranchEdit()
        {
            // This is the only validator here whose limits do not depend on the bypass permission.
            return _branchEdit.Validate("", 0, 1, 3);
        }

        /// <summary>
        /// If the user has the bypass permission, the value is validated without min/max
        /// </summary>
        private string ValidateTranslationXEdit()
        {
            // The permission is read again on every validation, not taken from the cached flag.
            // With it granted, the same call is made without the -100 and 100 bounds.
            if (_services.PermissionManager.HasPermission(BypassMinMaxValidationPermission))
                return _translationXEdit.ValidateArithmetic("µm", 1);

            // Max limits (absolute)
            return _translationXEdit.ValidateArithmetic("µm", 1, -100, 100);
        }

        /// <summary>
        /// If the user has the bypass permission, the value is validated without min/max
        /// </summary>
        private string ValidateRotationXEdit()
        {
            // Without the bypass permission the rotation must stay between -10 and 10 deg.
            if (_services.PermissionManager.HasPermission(BypassMinMaxValidationPermission))
                return _rotationXEdit.ValidateArithmetic("deg", 1);

            // Max limits (absolute)
            return _rotationXEdit.ValidateArithmetic("deg", 1, -10, 10);
        }

        /// <summary>
        /// If the user has the bypass permission, the value is validated without min/max
        /// </summary>
        private string ValidateTranslationYEdit()
        {
            // This has the widest range of the edits, -200 to 200 µm, when the bypass permission
            // is not granted.
            if (_services.PermissionManager.HasPermission(BypassMinMaxValidationPermission))
                return _translationYEdit.ValidateArithmetic("µm", 1);

            // Max limits (absolute)
            return _translationYEdit.ValidateArithmetic("µm", 1, -200, 200);
        }

        /// <summary>
        /// If the user has the bypass permission, the value is validated without min/max
        /// </summary>
        private string ValidateTranslationZEdit()
        {
            // Without the bypass permission the Z translation is limited to -20 to 20 µm, the same
            // range the position alignment settings always use.
            if (_services.PermissionManager.HasPermission(BypassMinMaxValidationPermission))
                return _translationZEdit.ValidateArithmetic("µm", 1);

            // Max limits (absolute)
            return _translationZEdit.ValidateArithmetic("µm", 1, -20, 20);
        }

        /// <summary>
        /// If the user has the bypass permission, the value is validated without min/max
        /// </summary>
        private string ValidateRotationZEdit()
        {
            // Same -10 to 10 deg range as RotationXEdit, and dropped under the same permission.
            if (_services.PermissionManager.HasPermission(BypassMinMaxValidationPermission))
                return _rotationZEdit.ValidateArithmetic("deg", 1);

            // Max limits (absolute)
            return _rotationZEdit.ValidateArithmetic("deg", 1, -10, 10);
        }

        #endregion
    }
}
