using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using SoftwareCommon.Models.Core;

namespace SoftwareCommon.Models.Settings.UserSettings
{
    /// <summary>
    /// An ordered list of uniquely named settings items. Covariant, so any list can be handed on as
    /// IUserSettingsList&lt;UserSettingsItem&gt;.
    /// </summary>
    public interface IUserSettingsList<out T> : IUserSettings, IAdvancedModifiable
        where T : UserSettingsItem
    {
        /// <summary>Snapshot of the item names, in order.</summary>
        ReadOnlyCollection<string> Names { get; }

        /// <summary>The item with this name (ordinal), or null for an unknown or null name.</summary>
        T GetItem(string name);

        /// <summary>Snapshot of the items, in order.</summary>
        IEnumerable<T> GetItems();

        /// <summary>Appends a new item; a null name takes the next free name made from the list's prefix.</summary>
        T AddNewItem(string name);

        /// <summary>Removes the named item; false when there is none.</summary>
        bool RemoveItem(string name);

        /// <summary>Inserts a copy of the named item after it, under a free name; null when there is none.</summary>
        T DuplicateItem(string name);

        /// <summary>Reorders the items (stable sort).</summary>
        void Sort(IComparer<T> comparer);
    }

    /// <summary>
    /// Lets the settings manager fill a list whose item type is known only at run time.
    /// </summary>
    internal interface IUserSettingsListContent
    {
        Type ItemType { get; }

        void ReplaceItems(IEnumerable<UserSettingsItem> items);
    }
}
