using System;
using System.Collections.Generic;
using System.Linq;

namespace SoftwareCommon.Models.Settings.UserSettings
{
    /// <summary>
    /// A list that holds one item per item of <see cref="SourceList"/>, in the source's order. Before each read it
    /// follows renames of source items, creates items for new names (with the initializer, which runs under the
    /// list's lock here) and drops items whose name left the source. Without a source list it is a plain list.
    /// </summary>
    public class SynchronizedUserSettingsList<T> : UserSettingsList<T>
        where T : UserSettingsItem
    {
        private IUserSettingsList<UserSettingsItem> _sourceList;
        private IUserSettingsList<UserSettingsItem> _syncedSource;
        private int _syncedSourceVersion;
        private int _syncedVersion;
        private Dictionary<UserSettingsItem, string> _sourceNames = new Dictionary<UserSettingsItem, string>();

        public SynchronizedUserSettingsList(string namePrefix, Action<T> initializer = null)
            : base(namePrefix, initializer)
        {
        }

        public IUserSettingsList<UserSettingsItem> SourceList
        {
            get
            {
                lock (ObjectLock)
                    return _sourceList;
            }
            set
            {
                lock (ObjectLock)
                    _sourceList = value;
            }
        }

        protected override void BeforeRead()
        {
            var source = SourceList;
            if (source == null)
                return;
            var sourceVersion = source.ModifiedVersion;
            lock (ObjectLock)
            {
                if (source == _syncedSource && sourceVersion == _syncedSourceVersion && ModifiedVersion == _syncedVersion)
                    return;
            }

            // The source is read outside this list's lock.
            var sourceItems = source.GetItems().Select(item => (Item: item, Name: item.Name))
                                    .Where(entry => entry.Name != null).ToList();
            lock (ObjectLock)
            {
                if (source != _sourceList)
                    return;
                var byName = new Dictionary<string, T>();
                foreach (var item in GetItemsSnapshot())
                    byName.TryAdd(item.Name ?? "", item);
                // An item whose source item was renamed since the last synchronization follows the rename.
                if (source == _syncedSource)
                {
                    foreach (var (item, name) in sourceItems)
                    {
                        if (_sourceNames.TryGetValue(item, out var oldName) && oldName != name
                            && !byName.ContainsKey(name) && byName.Remove(oldName, out var renamed))
                        {
                            renamed.Name = name;
                            byName[name] = renamed;
                        }
                    }
                }
                SetItems(sourceItems.Select(entry => byName.TryGetValue(entry.Name, out var item) ? item : CreateItem(entry.Name)));
                _sourceNames = sourceItems.ToDictionary(entry => entry.Item, entry => entry.Name);
                _syncedSource = source;
                _syncedSourceVersion = sourceVersion;
                _syncedVersion = ModifiedVersion;
            }
        }
    }
}
