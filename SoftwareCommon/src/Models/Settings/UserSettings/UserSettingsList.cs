using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SoftwareCommon.Models.Core;

namespace SoftwareCommon.Models.Settings.UserSettings
{
    /// <summary>
    /// An ordered list of uniquely named items. The list owns its items, so an item change bumps the list's
    /// version and, through the list's owner, the owner's. Saved as {"Items":[...],"Version":"..."}.
    /// </summary>
    public class UserSettingsList<T> : ModifiableObject, IUserSettingsList<T>, ICloneable, IUserSettingsListContent
        where T : UserSettingsItem
    {
        private readonly List<T> _items = new List<T>();
        private readonly string _namePrefix;
        private readonly Action<T> _initializer;

        /// <summary>
        /// New items are named "namePrefix n" and passed to the initializer.
        /// </summary>
        public UserSettingsList(string namePrefix, Action<T> initializer = null)
        {
            _namePrefix = namePrefix;
            _initializer = initializer;
        }

        public ReadOnlyCollection<string> Names
        {
            get
            {
                BeforeRead();
                lock (ObjectLock)
                    return _items.Select(item => item.Name).ToList().AsReadOnly();
            }
        }

        Type IUserSettingsListContent.ItemType => typeof(T);

        public T GetItem(string name)
        {
            if (name == null)
                return null;
            BeforeRead();
            lock (ObjectLock)
                return FindItem(name);
        }

        public IEnumerable<T> GetItems()
        {
            BeforeRead();
            return GetItemsSnapshot().AsReadOnly();
        }

        /// <summary>
        /// The initializer runs outside the list's lock, as it may read its device.
        /// </summary>
        public T AddNewItem(string name)
        {
            BeforeRead();
            string itemName;
            lock (ObjectLock)
                itemName = name ?? GetFreeName(_namePrefix, _items.Count + 1);
            var item = CreateItem(itemName);
            lock (ObjectLock)
            {
                if (FindItem(itemName) != null)
                {
                    if (name != null)
                        throw new ArgumentException($"An item named '{name}' already exists.", nameof(name));
                    item.Name = GetFreeName(_namePrefix, _items.Count + 1);
                }
                SetItems(_items.Append(item));
            }
            return item;
        }

        public bool RemoveItem(string name)
        {
            BeforeRead();
            lock (ObjectLock)
            {
                var item = FindItem(name);
                if (item == null)
                    return false;
                SetItems(_items.Where(i => i != item));
                return true;
            }
        }

        public T DuplicateItem(string name)
        {
            BeforeRead();
            lock (ObjectLock)
            {
                var source = FindItem(name);
                if (source == null)
                    return null;
                var copy = (T)source.Clone();
                copy.Name = GetFreeName(name + " copy", 0);
                var items = _items.ToList();
                items.Insert(items.IndexOf(source) + 1, copy);
                SetItems(items);
                return copy;
            }
        }

        public void Sort(IComparer<T> comparer)
        {
            BeforeRead();
            lock (ObjectLock)
                SetItems(_items.OrderBy(item => item, comparer).ToList());
        }

        /// <summary>
        /// A deep copy with the same version; always a plain UserSettingsList, without owner.
        /// </summary>
        public virtual object Clone()
        {
            BeforeRead();
            lock (ObjectLock)
            {
                var clone = new UserSettingsList<T>(_namePrefix, _initializer);
                clone.SetItems(_items.Select(item => (T)item.Clone()));
                clone.ModifiedVersion = ModifiedVersion;
                return clone;
            }
        }

        void IUserSettingsListContent.ReplaceItems(IEnumerable<UserSettingsItem> items)
        {
            SetItems(items.Cast<T>());
        }

        /// <summary>
        /// Called before each read or change; a derived list can bring its items up to date here.
        /// </summary>
        protected virtual void BeforeRead()
        {
        }

        /// <summary>
        /// A new item with the initializer applied, not yet in the list.
        /// </summary>
        protected T CreateItem(string name)
        {
            var item = (T)Activator.CreateInstance(typeof(T), name);
            _initializer?.Invoke(item);
            return item;
        }

        /// <summary>
        /// The named item; the caller holds ObjectLock.
        /// </summary>
        protected T FindItem(string name)
        {
            return _items.FirstOrDefault(item => item.Name == name);
        }

        protected List<T> GetItemsSnapshot()
        {
            lock (ObjectLock)
                return _items.ToList();
        }

        /// <summary>
        /// Makes the given items the content, in order: adopts new ones, releases dropped ones, and bumps the
        /// version if anything changed.
        /// </summary>
        protected void SetItems(IEnumerable<T> items)
        {
            lock (ObjectLock)
            {
                var newItems = items.ToList();
                if (newItems.SequenceEqual(_items))
                    return;
                foreach (var item in _items.Except(newItems))
                {
                    item.SetOwner(null);
                    item.Parent = null;
                }
                foreach (var item in newItems)
                {
                    item.Parent = this;
                    item.SetOwner(this);
                }
                _items.Clear();
                _items.AddRange(newItems);
                OnModified();
            }
        }

        /// <summary>
        /// stem (number 0) or "stem n", counting up from number until no item has the name.
        /// </summary>
        private string GetFreeName(string stem, int number)
        {
            for (; ; number++)
            {
                var name = number == 0 ? stem : stem + " " + number;
                if (FindItem(name) == null)
                    return name;
                if (number == 0)
                    number = 1;
            }
        }
    }
}
