using System;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using SoftwareCommon.Models.Core;

namespace SoftwareCommon.Models.Settings.UserSettings
{
    /// <summary>
    /// A named item of a <see cref="UserSettingsList{T}"/>. Subclasses have a public (string name) constructor,
    /// used to create new items and to deserialize them.
    /// </summary>
    public abstract class UserSettingsItem : ModifiableObject, ICloneable
    {
        private string _name;
        private volatile IUserSettingsList<UserSettingsItem> _parent;

        protected UserSettingsItem(string name)
        {
            _name = name;
        }

        /// <summary>
        /// Renaming bumps the item's version, and so the list's.
        /// </summary>
        [JsonRequired]
        public string Name
        {
            get => GetProperty(ref _name);
            set => SetProperty(ref _name, value);
        }

        /// <summary>
        /// The list holding the item, or null; set by the list.
        /// </summary>
        [JsonIgnore]
        public IUserSettingsList<UserSettingsItem> Parent
        {
            get => _parent;
            internal set => _parent = value;
        }

        /// <summary>
        /// Returns an error message, or null when newName is not empty and no other item (other than oldName) has it.
        /// </summary>
        public static string ValidateName(ReadOnlyCollection<string> names, string oldName, string newName)
        {
            if (string.IsNullOrWhiteSpace(newName))
                return "Name cannot be empty.";
            if (newName != oldName && names != null && names.Contains(newName))
                return $"Name '{newName}' already exists.";
            return null;
        }

        /// <summary>
        /// Copies the name, the values and ModifiedVersion.
        /// </summary>
        public abstract object Clone();
    }
}
