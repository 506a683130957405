/*
 * Presents the filter wheel device to the UI as a list box of stored filter entries, the wheel's
 * current position and filter, and a move command. Selecting an entry enables the move command,
 * and clearing the selection disables it. Move asks the device to begin moving to the selected
 * entry's name and shows any error. Update copies the device's position and filter into bindable
 * properties on each call. SelectStartupSettings selects the list entry that matches the device's
 * current filter.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using FilterWheel.Models;
using FilterWheel.Services.Devices;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Devices;
using MicroscopeCommon.UI.Core;
using SoftwareCommon.Services;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.UserSettings.ListBox;

namespace FilterWheel.UI {
    /// <summary>
    /// Provides a ViewModel for the filter wheel UI.
    /// </summary>
    public class FilterWheelViewModel : DeviceViewModel {
        /// <summary>
        /// One instance shared by every view model. It is passed to each list box so stored filter
        /// lists go through the single listed converter.
        /// </summary>
        private static readonly UserSettingsConversionManager FilterSettingsConversionManager = new UserSettingsConversionManager(new List<IUserSettingsConverter> {
            new MicroscopeCommon.Services.SettingsConverter.UserSettingsListConverterV2_2_0_0()
        }.AsReadOnly());

        private readonly FilterWheelDevice _filterWheelDevice;
        private string _currentFilter;
        private int? _currentPosition;

        /// <summary>
        /// The default constructor.
        /// </summary>
        public FilterWheelViewModel(FilterWheelDevice filterWheelDevice, MicroscopeAppServices services) : base(filterWheelDevice, services) {
            _filterWheelDevice = filterWheelDevice;
            FilterSettingsListBox = new UserSettingsListBoxViewModel<FilterUserSettings, FilterSettingsViewModel>(filterWheelDevice.FilterSettings, services,
                FilterSettingsConversionManager);
            // Keeps MoveCommand's enabled state following the list box selection.
            FilterSettingsListBox.PropertyChanged += FilterSettingsListBoxViewModel_PropertyChanged;
            MoveCommand = new ViewModelCommand(Move);
        }

        #region Properties

        public UserSettingsListBoxViewModel<FilterUserSettings, FilterSettingsViewModel> FilterSettingsListBox {
            get;
        }

        private int? CurrentPosition {
            get { return _currentPosition; }
            set {
                // Skipping equal values avoids raising a CurrentPositionText change when Update
                // finds nothing new.
                if (_currentPosition == value) { return; }
                SetProperty("CurrentPosition", ref _currentPosition, value);
                OnPropertyChanged("CurrentPositionText");
            }
        }

        public string CurrentPositionText {
            // A null position gives an empty string.
            get { return CurrentPosition.ToString(); }
        }

        public string CurrentFilter {
            get { return _currentFilter; }
            set {
                if (_currentFilter == value) { return; }
                SetProperty("CurrentFilter", ref _currentFilter, value);
            }
        }

        public ViewModelCommand MoveCommand {
            get;
        }

        public ViewModelCommand ConnectCommand {
            get;
        }

        public ViewModelCommand DisconnectCommand {
            get;
        }

        #endregion

        #region Commands

        public void Move() {
            if (FilterSettingsListBox.SelectedItem != null) {
                Move(FilterSettingsListBox.SelectedItem.Name);
            }
            else {
                Services.PromptService.ShowError("Move: No filter is currently selected.");
            }
        }

        private void Move(string settings) {

            // Only starts the move and reports an immediate error. The new position appears
            // through later Update calls.
            DeviceTaskResult result = _filterWheelDevice.BeginMove(settings, false);
            if (result.Error != null) { Services.PromptService.ShowError("Move: " + result.Error); }
        }

        #endregion

        #region Helper Methods
        public override void Update() {
            base.Update();
            FilterSettingsListBox.Update();
            // Copies device state on every Update, and the setters raise change notifications only
            // when a value differs.
            CurrentPosition = _filterWheelDevice.CurrentPosition;
            CurrentFilter = _filterWheelDevice.CurrentFilter;
        }

        private void FilterSettingsListBoxViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName == "SelectedItem") {
                if (FilterSettingsListBox.SelectedItem == null) {
                    MoveCommand.Disable(null);
                }
                else {
                    MoveCommand.Enable(null);
                }
            }
        }

        public override void SelectStartupSettings() {
            if (_filterWheelDevice.CurrentFilter != null) {
                // Finds the entry by the device's current filter name. Nothing is selected when
                // the device reports no current filter.
                FilterSettingsListBox.SelectedItem = FilterSettingsListBox.Items.GetItem(_filterWheelDevice.CurrentFilter);
            }
        }
        #endregion
    }
}
