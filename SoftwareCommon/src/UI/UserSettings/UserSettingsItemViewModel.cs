using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;

namespace SoftwareCommon.UI.UserSettings
{
    /// <summary>
    /// Edits one item of a user settings list; the base edits the item's name, subclasses add its values.
    /// </summary>
    public class UserSettingsItemViewModel<T> : BaseEditionViewModel<T>
        where T : UserSettingsItem
    {
        private string _name;
        private string _nameEdit;

        public UserSettingsItemViewModel(T model, AppServices services)
            : base(model)
        {
            _name = model.Name;
            RegisterProperty(nameof(NameEdit), ValidateNameEdit, SaveCommand);
        }

        /// <summary>
        /// The item's current name, refreshed when the model changes.
        /// </summary>
        public string Name => _name;

        /// <summary>
        /// The edited name, written to the model's name on save.
        /// </summary>
        public string NameEdit
        {
            get => _nameEdit;
            set
            {
                if (_nameEdit == value)
                {
                    return;
                }

                SetEditionProperty(nameof(NameEdit), ref _nameEdit, value);
            }
        }

        /// <summary>
        /// By default the name must be non-empty and unique in the item's list.
        /// </summary>
        protected virtual string ValidateNameEdit()
        {
            return UserSettingsItem.ValidateName(Model.Parent?.Names, Name, NameEdit);
        }

        protected override void SaveToModel()
        {
            Model.Name = NameEdit;
            UpdateName();
            base.SaveToModel();
        }

        protected override void LoadModelToEdition()
        {
            NameEdit = Model.Name;
            base.LoadModelToEdition();
        }

        protected override void OnModelChanged()
        {
            UpdateName();
            base.OnModelChanged();
        }

        /// <summary>
        /// Takes the model's name; true when it changed.
        /// </summary>
        internal bool UpdateName()
        {
            var name = Model.Name;
            if (name == _name)
            {
                return false;
            }

            SetProperty(nameof(Name), ref _name, name);
            return true;
        }
    }
}
