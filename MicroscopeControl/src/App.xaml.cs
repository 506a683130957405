using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using MicroscopeCommon.UI.ComponentUIBundle;
using MicroscopeControl.UI;
using SoftwareCommon.Services.Prompt;
using SoftwareCommon.Utilities;
using License = MicroscopeControl.Models.License;

namespace MicroscopeControl
{
    /// <summary>
    /// Interaction logic for App.xaml: the dialogs, windows and UI timer of the start and stop;
    /// MicroscopeControlViewModel runs the components.
    /// </summary>
    public partial class App
    {
        private const string ApplicationName = "Microscope Control Software";
        /// <summary>
        /// 25 ms gives about 40 view-model refreshes per second, all on the UI thread.
        /// </summary>
        private const int UIUpdateIntervalMS = 25;
        /// <summary>
        /// Service mode has no known source; the program starts in normal mode.
        /// </summary>
        private const bool IsService = false;

        private static readonly IPromptService PromptService = new DialogPromptService(ApplicationName);
        private static readonly string SettingsDirectory = Path.Combine(Utils.GetExecutableDirectory(), "Settings");

        private MicroscopeControlViewModel _microscopeControlViewModel;
        private StartupViewModel _startupViewModel;
        private StartupWindow _startupWindow;
        private MicroscopeControlWindow _microscopeControlWindow;
        private readonly List<Window> _componentWindows = new List<Window>();
        private DispatcherTimer _updateTimer;
        private bool _isStopping = false;

        /// <summary>
        /// Shows the EULA and determines if it's rejected.
        /// </summary>
        /// <returns><c>true</c> if the EULA was accepted by the user.</returns>
        private bool CheckEULA()
        {
            if (EULAUtils.IsEULAAccepted())
            {
                return true;
            }

            SoftwareCommon.UI.EULAPopup.EULAPopup popup = new SoftwareCommon.UI.EULAPopup.EULAPopup();
            popup.ShowDialog();
            if (popup.HasAccepted)
            {
                if (popup.DoNotShowAgain)
                {
                    EULAUtils.RememberEULAAccepted();
                }
                return true;
            }

            return false;
        }

        private void StartUpdateUITimer()
        {
            // Background priority runs ticks below input and rendering, so frequent refreshes do
            // not stall the window.
            _updateTimer = new DispatcherTimer(DispatcherPriority.Background);
            _updateTimer.Tick += UpdateTimerOnTick;
            _updateTimer.Interval = TimeSpan.FromMilliseconds(UIUpdateIntervalMS);
            _updateTimer.Start();
        }

        /// <summary>
        /// Crash still goes through Stop, so whatever was created before the failure is disposed.
        /// </summary>
        private void Crash(string error)
        {
            PromptService.ShowError(error);
            Stop();
        }

        /// <summary>
        /// Saves and disposes the components, closes the windows and shuts the application down.
        /// </summary>
        private void Stop(object source = null)
        {
            // Set first so that the Closing handlers, raised by the Close calls below, let the
            // windows close without prompting again.
            _isStopping = true;
            _updateTimer?.Stop();

            var message = _microscopeControlViewModel?.Stop();
            if (message != null)
            {
                PromptService.ShowError(message);
            }

            try
            {
                foreach (var window in _componentWindows)
                {
                    window.Close();
                }
                if (source != _microscopeControlWindow)
                {
                    _microscopeControlWindow?.Close();
                }
                if (source != _startupWindow)
                {
                    _startupWindow?.Close();
                }
            }
            catch { }

            // Reached even if closing a window throws, so the application always exits.
            Shutdown();
        }

        /// <summary>
        /// Shows the startup window with the settings sets to choose from.
        /// </summary>
        private void OnStartup(object sender, StartupEventArgs e)
        {
            Thread.CurrentThread.Name = "Main";
            AppDomain.CurrentDomain.UnhandledException += AppDomainOnUnhandledException;

            // Force culture to have "." instead of "," in numbers
            Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("en-US");

            if (!CheckEULA())
            {
                Stop();
                return;
            }

            _microscopeControlViewModel = new MicroscopeControlViewModel(SettingsDirectory, PromptService, IsService);
            var message = _microscopeControlViewModel.LoadApplicationSettings(out var applicationSettings);
            if (message != null)
            {
                Crash(message);
                return;
            }

            _startupViewModel = new StartupViewModel(
                _microscopeControlViewModel.GetSettingsNames(MicroscopeControlViewModel.MicroscopeSettingsDirectory),
                _microscopeControlViewModel.GetSettingsNames(MicroscopeControlViewModel.ObjectiveSettingsDirectory),
                _microscopeControlViewModel.GetSettingsNames(MicroscopeControlViewModel.DriverSettingsDirectory),
                _microscopeControlViewModel.GetSettingsNames(MicroscopeControlViewModel.UserSettingsDirectory),
                applicationSettings.DefaultMicroscope,
                applicationSettings.DefaultObjective,
                applicationSettings.DefaultDrivers,
                applicationSettings.DefaultUser,
                applicationSettings.License ?? new License(),
                IsService);
            _startupViewModel.StartupRequested += StartupViewModelOnStartupRequested;

            _startupWindow = new StartupWindow(_startupViewModel);
            _startupWindow.Closing += StartupWindowOnClosing;
            _startupWindow.Show();
        }

        /// <summary>
        /// Starts the components with the chosen settings, then builds the main window from their
        /// UI and closes the startup window.
        /// </summary>
        private void StartupViewModelOnStartupRequested(object sender, EventArgs e)
        {
            if (_startupViewModel.Starting)
            {
                return;
            }
            _startupViewModel.Starting = true;

            var message = _microscopeControlViewModel.Start(
                _startupViewModel.SelectedMicroscopeSettings,
                _startupViewModel.SelectedObjectiveSettings,
                _startupViewModel.SelectedDriverSettings,
                _startupViewModel.SelectedUserSettings,
                ReportProgress);
            if (message != null)
            {
                Crash(message);
                return;
            }

            var panels = new List<PanelInfo>();
            var menuItems = new List<MenuItemInfo>();
            try
            {
                foreach (var component in _microscopeControlViewModel.Components)
                {
                    var ui = component.GetUI();
                    _componentWindows.AddRange(ui.Windows);
                    panels.AddRange(ui.Panels);
                    menuItems.AddRange(ui.MenuItems);
                }

                _microscopeControlWindow = new MicroscopeControlWindow(
                    _microscopeControlViewModel, panels.AsReadOnly(), menuItems.AsReadOnly());
            }
            catch (Exception ex)
            {
                Crash("Could not create the user interface. " + ex.Message);
                return;
            }
            _microscopeControlWindow.Closing += WindowClosing;
            MainWindow = _microscopeControlWindow;

            StartUpdateUITimer();
            _microscopeControlWindow.Show();
            foreach (var window in _componentWindows)
            {
                window.Show();
            }

            _startupWindow.Close();
            _startupWindow = null;
        }

        /// <summary>
        /// Shows the progress and lets the startup window render it before the next step, which
        /// may block the UI thread.
        /// </summary>
        private void ReportProgress(double progress, string message)
        {
            _startupViewModel.Progress = progress;
            _startupViewModel.Message = message;
            Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Closing the startup window before the start ends the application; during the start it
        /// cannot be closed.
        /// </summary>
        private void StartupWindowOnClosing(object sender, CancelEventArgs e)
        {
            if (_isStopping || _startupWindow == null || _microscopeControlWindow != null)
            {
                return;
            }

            if (_startupViewModel.Starting)
            {
                e.Cancel = true;
                return;
            }

            Stop(sender);
        }

        /// <summary>
        /// Updates the UI at each tick of the update timer.
        /// </summary>
        private void UpdateTimerOnTick(object sender, EventArgs e)
        {
            _microscopeControlViewModel.Update();
        }

        /// <summary>
        /// Declining the prompt cancels the close and the application keeps running. Accepting runs
        /// the full Stop.
        /// </summary>
        private void WindowClosing(object sender, CancelEventArgs e)
        {
            if (_isStopping)
            {
                return;
            }

            if (!PromptService.AskYesNoQuestion("Do you want to close the application?"))
            {
                e.Cancel = true;
                return;
            }

            Stop(sender);
        }

        /// <summary>
        /// Shows the error first, then appends a timestamped entry to Log/Exceptions.log.
        /// </summary>
        private void AppDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            PromptService.ShowError("An unexpected error occurred, application will be terminated.");

            var ex = (Exception)e.ExceptionObject;
            var logFolder = Path.Combine(Utils.GetExecutableDirectory(), "Log");
            var exceptionFile = Path.Combine(logFolder, "Exceptions.log");
            var exception =
                "Time: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + "\r\n" +
                "Exception: " + ex.Message + "\r\n" +
                "Debug information:\r\n" +
                ex + "\r\n";

            Directory.CreateDirectory(logFolder);
            File.AppendAllText(exceptionFile, exception);
        }
    }
}
