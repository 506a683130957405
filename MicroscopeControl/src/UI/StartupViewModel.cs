/*
 * Holds the state behind the startup window. It keeps four lists of available settings names, each
 * with a selected entry, and shows license details. The selections, Starting, Progress and Message
 * raise change notifications through SetProperty, so bound controls refresh. StartCommand does
 * nothing except raise StartupRequested, leaving any startup work to subscribers. Starting,
 * Progress and Message are publicly settable for reporting that work.
 */
using MicroscopeControl.Models;
using SoftwareCommon.UI.Core;
using System;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Windows;

namespace MicroscopeControl.UI
{
    public class StartupViewModel : BaseViewModel
    {
        /// <summary>
        /// The default selections are assigned as given, without checking that they appear in their
        /// lists. license is dereferenced here, so it must not be null.
        /// </summary>
        public StartupViewModel(
            ReadOnlyCollection<string> microscopeSettingsList,
            ReadOnlyCollection<string> objectiveSettingsList,
            ReadOnlyCollection<string> driverSettingsList,
            ReadOnlyCollection<string> userSettingsList,
            string defaultMicroscope,
            string defaultObjective,
            string defaultDrivers,
            string defaultUser,
            License license,
            bool isService)
        {
            _isService = isService;

            MicroscopeSettingsList = microscopeSettingsList;
            ObjectiveSettingsList = objectiveSettingsList;
            DriverSettingsList = driverSettingsList;
            UserSettingsList = userSettingsList;

            SelectedMicroscopeSettings = defaultMicroscope;
            SelectedObjectiveSettings = defaultObjective;
            SelectedDriverSettings = defaultDrivers;
            SelectedUserSettings = defaultUser;

            LicenseName = license.Name;
            LicenseAddress = license.Address;

            StartCommand = new ViewModelCommand(Start);

            // The initial message is "Version " followed by the four-part version of the entry
            // assembly.
            Message = $"Version {Assembly.GetEntryAssembly().GetName().Version}";
        }

        /// <summary>
        /// Appends " - Service Mode" when the model was created for service use.
        /// </summary>
        public string Title => "Microscope Control Software" + (_isService ? " - Service Mode" : "");

        public ReadOnlyCollection<string> MicroscopeSettingsList { get; }

        public ReadOnlyCollection<string> ObjectiveSettingsList { get; }

        public ReadOnlyCollection<string> DriverSettingsList { get; }

        public ReadOnlyCollection<string> UserSettingsList { get; }

        public string SelectedMicroscopeSettings
        {
            get => _selectedMicroscopeSettings;
            set => SetProperty(nameof(SelectedMicroscopeSettings), ref _selectedMicroscopeSettings, value);
        }

        public string SelectedObjectiveSettings
        {
            get => _selectedObjectiveSettings;
            set => SetProperty(nameof(SelectedObjectiveSettings), ref _selectedObjectiveSettings, value);
        }

        public string SelectedDriverSettings
        {
            get => _selectedDriverSettings;
            set => SetProperty(nameof(SelectedDriverSettings), ref _selectedDriverSettings, value);
        }

        public string SelectedUserSettings
        {
            get => _selectedUserSettings;
            set => SetProperty(nameof(SelectedUserSettings), ref _selectedUserSettings, value);
        }

        public string LicenseName { get; }

        public string LicenseAddress { get; }

        public bool Starting
        {
            get => _starting;
            set => SetProperty(nameof(Starting), ref _starting, value);
        }

        public double Progress
        {
            get => _progress;
            set => SetProperty(nameof(Progress), ref _progress, value);
        }

        public string Message
        {
            get => _message;
            set => SetProperty(nameof(Message), ref _message, value);
        }

        /// <summary>
        /// Raised each time StartCommand runs, with EventArgs.Empty.
        /// </summary>
        public event EventHandler StartupRequested;

        /// <summary>
        /// The setter is public, so the command can be replaced after construction.
        /// </summary>
        public ViewModelCommand StartCommand { get; set; }

        private void Start()
        {
            OnStartupRequested();
        }

        private void OnStartupRequested()
        {
            // Nothing happens when there are no subscribers.
            StartupRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Set once in the constructor and used only by Title.
        /// </summary>
        private readonly bool _isService;

        private string _selectedMicroscopeSettings;
        private string _selectedObjectiveSettings;
        private string _selectedDriverSettings;
        private string _selectedUserSettings;

        private bool _starting;

        private double _progress;

        private string _message;
    }
}
