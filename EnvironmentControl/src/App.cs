/*
 * Runs the WPF application from start to shutdown for the environment controller. The startup
 * handler hooks crash logging, fixes the culture, checks the EULA, then converts and loads
 * settings. It then builds one EnvironmentController and two PIDController instances, CO2 first
 * and then O2, with the O2 one receiving the CO2 one. It wraps them in a view model and window and
 * starts a 25 ms timer that refreshes the view model. Any startup failure goes through Crash,
 * which shows the message and calls Stop. Stop saves and disposes the controllers created so far,
 * stops the timer, closes the window and shuts down on the dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using EnvironmentControl.Models.Settings;
using EnvironmentControl.Services.EnvironmentController;
using EnvironmentControl.Services.PIDController;
using EnvironmentControl.Services.SettingsConverter;
using EnvironmentControl.UI;
using Newtonsoft.Json;
using SoftwareCommon.Services;
using SoftwareCommon.Services.PermissionManager;
using SoftwareCommon.Services.Prompt;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Services.SettingsManager;
using SoftwareCommon.Utilities;

namespace EnvironmentControl
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        private const string ApplicationName = "Environment Control Software";
        /// <summary>
        /// Timer period for UI refreshes: 1000 / 25 gives about 40 view-model updates per second.
        /// </summary>
        private const int UIUpdateIntervalMS = 25;

        /// <summary>
        /// Holds a single converter; CheckAndLoadSettings asks it both whether conversion is needed
        /// and to convert the settings directory.
        /// </summary>
        private static readonly SettingsConversionManager SettingsConversionManager = 
            new SettingsConversionManager(
                new List<ISettingsConverter>
                {
                    new SettingsConverterV2_2_0_0()
                }.AsReadOnly());
        private static readonly ISettingsManager SettingsManager = new FileSettingsManager();
        private static readonly IPromptService PromptService = new DialogPromptService(ApplicationName);
        /// <summary>
        /// Resolves to the executable's directory plus Settings/Environment; it is also the
        /// directory passed to every controller's Initialize and SaveSettings.
        /// </summary>
        private static readonly string SettingsDirectory = Path.Combine(Utils.GetExecutableDirectory(), "Settings", "Environment");
        private static readonly string ApplicationSettingsFile = Path.Combine(SettingsDirectory, "ApplicationSettings.json");

        private ApplicationSettings _applicationSettings;
        private EnvironmentController _environmentController;
        /// <summary>
        /// Starts as an empty list, not null, so Stop can loop over it when startup fails before
        /// the PID controllers exist.
        /// </summary>
        private ReadOnlyCollection<PIDController> _pidControllers = new List<PIDController>().AsReadOnly();
        private EnvironmentControlViewModel _environmentControlViewModel;
        private EnvironmentControlWindow _environmentControlWindow;
        private DispatcherTimer _updateTimer;
        /// <summary>
        /// Set by Stop so that the Closing event raised by its own window close skips the
        /// confirmation prompt.
        /// </summary>
        private bool _isStopping = false;

        /// <summary>
        /// Shows the EULA and determines if it's rejected.
        /// </summary>
        /// <returns><c>true</c> if the EULA was accepted by the user.</returns>
        private bool CheckEULA()
        {
            // A remembered acceptance skips the popup entirely.
            if (EULAUtils.IsEULAAccepted())
            {
                return true;
            }
            
            SoftwareCommon.UI.EULAPopup.EULAPopup popup = new SoftwareCommon.UI.EULAPopup.EULAPopup();
            popup.ShowDialog();
            if (popup.HasAccepted)
            {
                // Acceptance is only persisted when the user ticks the option; otherwise the popup
                // shows again on the next start.
                if (popup.DoNotShowAgain)
                {
                    EULAUtils.RememberEULAAccepted();
                }
                return true;
            }

            // Any outcome other than acceptance counts as rejection, which makes startup stop the
            // application.
            return false;
        }

        /// <summary>
        /// Checks the previous version of the settings is converted and tries to load the settings.
        /// </summary>
        /// <exception cref="TargetInvocationException">
        /// Thrown if an error occurred trying to instantiate an object. The underlying exception is stored in <see cref="Exception.InnerException"/>.
        /// </exception>
        /// <returns>An error message if loading the settings has failed; otherwise <c>null</c>.</returns>
        private string CheckAndLoadSettings()
        {
            // convert settings if needed
            if (SettingsConversionManager.NeedConversion(SettingsDirectory))
            {
                // The prompt is informational only; Convert below runs either way, and only a
                // non-null result from it is treated as failure.
                PromptService.ShowInfo("Settings appear to be from an older version. Attempting conversion.");
            }

            var message = SettingsConversionManager.Convert(SettingsDirectory);
            if (message != null)
            {
                return
                    "Application cannot be started. Could not convert application settings. " +
                    message;
            }

            // Fills _applicationSettings through the out parameter; a non-null message means the
            // file could not be read and the field must not be used.
            message = SettingsManager.LoadSettings(ApplicationSettingsFile, out _applicationSettings, false);
            if (message != null)
            {
                return
                    "Application cannot be started. Could not read application settings file '" +
                    Path.GetFileName(ApplicationSettingsFile) + "'. " +
                    message;
            }

            // Null tells OnStartup that both conversion and loading succeeded.
            return null;
        }

        private void StartUpdateUITimer()
        {
            // Background priority runs ticks below input and rendering, so a slow Update delays
            // refreshes rather than user interaction.
            _updateTimer = new DispatcherTimer(DispatcherPriority.Background);
            _updateTimer.Tick += UpdateTimerOnTick;
            _updateTimer.Interval = TimeSpan.FromMilliseconds(UIUpdateIntervalMS);
            _updateTimer.Start();
        }

        private void Crash(string error)
        {
            // Used for every startup failure: the message is shown, then the normal Stop path
            // still saves and disposes whatever controllers were already created.
            PromptService.ShowError(error);
            Stop();
        }
        /// <summary>
        /// Stops the application and closes it.
        /// </summary>
        private void Stop(object source = null)
        {
            // Set before anything else so the Closing event raised by the Close call below returns
            // without prompting.
            _isStopping = true;
            // Null-conditional because Stop also runs after EULA rejection or a failed
            // initialization, before the controller is assigned; all settings are saved before
            // anything is disposed.
            _environmentController?.SaveSettings(SettingsManager, SettingsDirectory);
            foreach (var pidController in _pidControllers)
            {
                pidController?.SaveSettings(SettingsManager, SettingsDirectory);
            }

            _environmentController?.Dispose();
            foreach (var pidController in _pidControllers)
            {
                pidController?.Dispose();
            }

            // Invoke runs the window and shutdown work on the dispatcher thread; when Stop is
            // already on that thread it runs synchronously.
            Dispatcher.Invoke(() =>
            {
                try
                {
                    // hide controller
                    _updateTimer?.Stop();
                    // When Stop comes from WindowClosing, source is that window, already closing,
                    // and WPF throws if Close is called on a window during its Closing event.
                    if (source != _environmentControlWindow)
                    {
                        _environmentControlWindow?.Close();
                    }
                }
                catch { }

                Shutdown();
            });
        }

        /// <summary>
        /// Starts the application and creates the main window.
        /// </summary>
        private void OnStartup(object sender, StartupEventArgs e)
        {
            Thread.CurrentThread.Name = "Main";
            // Registered first so that exceptions anywhere in the rest of startup are reported and
            // logged.
            AppDomain.CurrentDomain.UnhandledException += AppDomainOnUnhandledException;

            // Force culture to have "." instead of "," in numbers
            Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("en-US");

            // A rejected EULA stops the application without any error message.
            if (!CheckEULA())
            {
                Stop();
                return;
            }

            // settings
            var message = CheckAndLoadSettings();
            if (message != null)
            {
                // Each failed step calls Crash and returns, so later steps never run on a partly
                // initialized setup.
                Crash(message);
                return;
            }

            // create services
            AppServices appServices = new AppServices(SettingsManager, PromptService, new SimplePermissionManager(false));

            _environmentController = new EnvironmentController();
            message = _environmentController.Initialize(_applicationSettings, appServices, SettingsDirectory);
            if (message != null)
            {
                Crash(message);
                return;
            }
            // Started only after Initialize returned no error.
            _environmentController.Start();

            // Initialize PID Controllers
            var co2PIDController = new PIDController(PIDController.GasType.CO2);
            var o2PIDController = new PIDController(PIDController.GasType.O2);
            // Assigned before either Initialize call so that Stop, reached through Crash, saves
            // and disposes both controllers.
            _pidControllers = new List<PIDController>{ co2PIDController, o2PIDController }.AsReadOnly();

            // The CO2 controller is initialized first, with null as its last argument, because the
            // O2 controller receives it as that argument next.
            message = co2PIDController.Initialize(appServices, SettingsDirectory, _environmentController, null);
            if (message != null)
            {
                Crash(message);
                return;
            }
            message = o2PIDController.Initialize(appServices, SettingsDirectory, _environmentController, co2PIDController);
            if (message != null)
            {
                Crash(message);
                return;
            }
            
            // ViewModels
            _environmentControlViewModel = new EnvironmentControlViewModel(appServices, _environmentController, co2PIDController, o2PIDController);

            // UI
            _environmentControlWindow = new EnvironmentControlWindow(_environmentControlViewModel);
            // Routes a user close through WindowClosing, which asks for confirmation before
            // calling Stop.
            _environmentControlWindow.Closing += WindowClosing;

            StartUpdateUITimer();
            _environmentControlWindow.Show();
            MainWindow = _environmentControlWindow;
        }

        /// <summary>
        /// Updates the UI at each tick of the update timer.
        /// </summary>
        private void UpdateTimerOnTick(object sender, EventArgs e)
        {
            // Runs on the dispatcher thread every tick; the view model pulls fresh state from the
            // controllers through its children's Update methods.
            _environmentControlViewModel.Update();
        }

        private void WindowClosing(object sender, CancelEventArgs e)
        {
            // This Closing was raised by Stop's own Close call, so the application is already
            // shutting down.
            if (_isStopping)
            {
                return;
            }

            if (!PromptService.AskYesNoQuestion("Do you want to close the application?"))
            {
                // Declining cancels the close and leaves the application running.
                e.Cancel = true;
                return;
            }

            // Passing the window as source keeps Stop from calling Close on a window that is
            // already closing.
            Stop(sender);
        }

        /// <summary>
        /// Shows the error first, then appends a timestamped entry to Log/Exceptions.log, creating
        /// the Log folder if needed.
        /// </summary>
        private void AppDomainOnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            PromptService.ShowError("An unexpected error occurred, application will be terminated.");

            // The cast assumes the thrown object is an Exception.
            var ex = (Exception)e.ExceptionObject;
            var logFolder = Path.Combine(Utils.GetExecutableDirectory(), "Log");
            var exceptionFile = Path.Combine(logFolder, "Exceptions.log");
            // Each entry holds a local timestamp as day.month.year
            // hours:minutes:seconds.milliseconds, the message, and the full ToString output with
            // the stack trace, ending in a line break so entries follow each other.
            var exception =
                "Time: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + "\r\n" +
                "Exception: " + ex.Message + "\r\n" +
                "Debug information:\r\n" +
                ex + "\r\n";

            // Does nothing if the folder already exists.
            Directory.CreateDirectory(logFolder);

            // create file with title
            if (!File.Exists(exceptionFile))
            {
                File.WriteAllText(exceptionFile, exception);

                return;
            }
            
            File.AppendAllText(exceptionFile, exception);
        }
    }
}
