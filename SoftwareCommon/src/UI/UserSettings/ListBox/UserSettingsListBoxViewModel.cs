using System;
using System.Collections.Specialized;
using System.Linq;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Services;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.UI.Core;

namespace SoftwareCommon.UI.UserSettings.ListBox
{
    /// <summary>
    /// A user settings list shown as a list box: one editor per item, the selected item, and commands to add,
    /// remove and duplicate items.
    /// </summary>
    public class UserSettingsListBoxViewModel<TItem, TVM> : BaseViewModel
        where TItem : UserSettingsItem
        where TVM : UserSettingsItemViewModel<TItem>
    {
        private readonly UserSettingsList<TItem> _list;
        private TVM _selectedItem;

        /// <summary>
        /// Without a factory, item editors are created through their (TItem, AppServices) constructor.
        /// </summary>
        public UserSettingsListBoxViewModel(UserSettingsList<TItem> list, AppServices services,
                                            UserSettingsConversionManager conversionManager = null,
                                            Func<TItem, TVM> factory = null)
        {
            _list = list;
            Items = new UserSettingsObservableCollection<TItem, TVM>(list, services, factory);
            Items.CollectionChanged += Items_CollectionChanged;

            AddCommand = new ViewModelCommand(Add);
            RemoveCommand = new ViewModelCommand(Remove);
            DuplicateCommand = new ViewModelCommand(Duplicate);
            // Nothing is selected yet.
            RemoveCommand.Disable(nameof(SelectedItem));
            DuplicateCommand.Disable(nameof(SelectedItem));
        }

        /// <summary>
        /// The item editors, in the list's order.
        /// </summary>
        public UserSettingsObservableCollection<TItem, TVM> Items { get; }

        /// <summary>
        /// The selected item's editor, or null.
        /// </summary>
        public TVM SelectedItem
        {
            get => _selectedItem;
            set
            {
                if (_selectedItem == value)
                {
                    return;
                }

                SetProperty(nameof(SelectedItem), ref _selectedItem, value);
                ValidateCommands();
            }
        }

        /// <summary>
        /// Appends a new item and selects it.
        /// </summary>
        public ViewModelCommand AddCommand { get; }

        /// <summary>
        /// Removes the selected item and selects its neighbour.
        /// </summary>
        public ViewModelCommand RemoveCommand { get; }

        /// <summary>
        /// Inserts a copy of the selected item after it and selects the copy.
        /// </summary>
        public ViewModelCommand DuplicateCommand { get; }

        /// <summary>
        /// Brings <see cref="Items"/> in line with the list and updates the selected editor. A selected item that
        /// left the list is replaced by the item of the same name, if any.
        /// </summary>
        public void Update()
        {
            Items.Update();

            if (_selectedItem != null && !Items.Contains(_selectedItem))
            {
                SelectedItem = Items.GetItem(_selectedItem.Name);
            }

            SelectedItem?.Update();
            ValidateCommands();
        }

        /// <summary>
        /// Enables the commands that need a selected item; overrides add their own commands.
        /// </summary>
        protected virtual void ValidateCommands()
        {
            RemoveCommand.SetEnable(SelectedItem != null, nameof(SelectedItem));
            DuplicateCommand.SetEnable(SelectedItem != null, nameof(SelectedItem));
        }

        private void Add()
        {
            var item = _list.AddNewItem(null);
            Select(item);
        }

        private void Remove()
        {
            if (SelectedItem == null)
            {
                return;
            }

            var index = Items.IndexOf(SelectedItem);
            _list.RemoveItem(SelectedItem.Model.Name);
            Items.Update();
            SelectedItem = Items.Count == 0 ? null : Items[Math.Max(0, Math.Min(index, Items.Count - 1))];
        }

        private void Duplicate()
        {
            if (SelectedItem == null)
            {
                return;
            }

            var copy = _list.DuplicateItem(SelectedItem.Model.Name);
            Select(copy);
        }

        private void Select(TItem item)
        {
            Items.Update();
            SelectedItem = Items.FirstOrDefault(viewModel => ReferenceEquals(viewModel.Model, item)) ?? SelectedItem;
        }

        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ValidateCommands();
        }
    }
}
