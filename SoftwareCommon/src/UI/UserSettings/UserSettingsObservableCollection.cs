using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Services;

namespace SoftwareCommon.UI.UserSettings
{
    /// <summary>
    /// One view model per item of a user settings list, in the list's order. <see cref="Update"/> is polled and
    /// follows added, removed, reordered and renamed items; view models of kept items are kept.
    /// </summary>
    public class UserSettingsObservableCollection<TItem, TVM> : ObservableCollection<TVM>
        where TItem : UserSettingsItem
        where TVM : UserSettingsItemViewModel<TItem>
    {
        private readonly IUserSettingsList<TItem> _list;
        private readonly Func<TItem, TVM> _factory;
        private bool _isSynchronized;
        private int _listVersion;

        /// <summary>
        /// Without a factory, view models are created through their (TItem, AppServices) constructor.
        /// </summary>
        public UserSettingsObservableCollection(IUserSettingsList<TItem> list, AppServices services, Func<TItem, TVM> factory = null)
        {
            _list = list;
            _factory = factory ?? CreateDefaultFactory(services);
            Update();
        }

        /// <summary>
        /// Raised by <see cref="Update"/> when items were renamed.
        /// </summary>
        public event EventHandler NamesChanged;

        /// <summary>
        /// The view model of the named item, or null for an unknown or null name.
        /// </summary>
        public TVM GetItem(string name)
        {
            return name == null ? null : this.FirstOrDefault(viewModel => viewModel.Name == name);
        }

        /// <summary>
        /// Brings the view models in line with the list when its version changed.
        /// </summary>
        public void Update()
        {
            // The version is read before the items, so a change made meanwhile is seen at the next update.
            // Reading the items also lets a synchronized list catch up with its source.
            var listVersion = _list.ModifiedVersion;
            var items = _list.GetItems().ToList();
            if (_isSynchronized && listVersion == _listVersion)
            {
                return;
            }

            _isSynchronized = true;
            _listVersion = listVersion;

            var keptItems = new HashSet<TItem>(items, ReferenceEqualityComparer.Instance);
            for (var i = Count - 1; i >= 0; i--)
            {
                if (!keptItems.Contains(this[i].Model))
                {
                    RemoveAt(i);
                }
            }

            var namesChanged = false;
            for (var i = 0; i < items.Count; i++)
            {
                var index = IndexOfModel(items[i], i);
                if (index < 0)
                {
                    Insert(i, _factory(items[i]));
                    continue;
                }

                if (index != i)
                {
                    Move(index, i);
                }

                namesChanged |= this[i].UpdateName();
            }

            if (namesChanged)
            {
                NamesChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Sorts the underlying list, so the order persists, and then this collection.
        /// </summary>
        public void Sort(IComparer<TItem> comparer)
        {
            if (!(_list is UserSettingsList<TItem> list))
            {
                throw new NotSupportedException("Only a UserSettingsList can be sorted.");
            }

            list.Sort(comparer);
            Update();
        }

        private int IndexOfModel(TItem item, int startIndex)
        {
            for (var i = startIndex; i < Count; i++)
            {
                if (ReferenceEquals(this[i].Model, item))
                {
                    return i;
                }
            }

            return -1;
        }

        private static Func<TItem, TVM> CreateDefaultFactory(AppServices services)
        {
            var constructor = typeof(TVM).GetConstructor(new[] { typeof(TItem), typeof(AppServices) });
            if (constructor == null)
            {
                throw new InvalidOperationException(
                    $"{typeof(TVM).Name} has no ({typeof(TItem).Name}, AppServices) constructor; a factory is needed.");
            }

            return item => (TVM)constructor.Invoke(new object[] { item, services });
        }
    }

    /// <summary>
    /// View models of any user settings list, used to select its items by name.
    /// </summary>
    public class StandardUserSettingsObservableCollection
        : UserSettingsObservableCollection<UserSettingsItem, UserSettingsItemViewModel<UserSettingsItem>>
    {
        public StandardUserSettingsObservableCollection(IUserSettingsList<UserSettingsItem> list, AppServices services)
            : base(list, services)
        {
        }
    }
}
