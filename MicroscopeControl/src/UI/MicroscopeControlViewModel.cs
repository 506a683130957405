using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using AcquisitionController;
using Camera;
using FilterWheel;
using IlluminationModule;
using ImageViewer;
using JsonCommandServer;
using MicroscopeCommon.Models.Settings;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Components;
using MicroscopeCommon.Services.SettingsManager;
using MicroscopeControl.Models.Settings;
using MicroscopeControl.Services.SettingsConverters;
using Photomanipulation;
using PyMCSLauncher;
using SoftwareCommon.Services.PermissionManager;
using SoftwareCommon.Services.Prompt;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Services.SettingsManager;
using SoftwareCommon.UI.Core;
using StageXYZ;
using TimeLapseController;

namespace MicroscopeControl.UI
{
    /// <summary>
    /// Backs the main window and runs the program's components: it reads the settings, creates,
    /// initializes, links and starts the components of the chosen microscope settings, refreshes
    /// them on each UI tick and saves and disposes them on stop. It names no WPF type, so the
    /// components can be started and stopped headless.
    /// </summary>
    public class MicroscopeControlViewModel : BaseViewModel
    {
        public const string MicroscopeSettingsDirectory = "Microscope";
        public const string ObjectiveSettingsDirectory = "Objective";
        public const string DriverSettingsDirectory = "Drivers";
        public const string UserSettingsDirectory = "User";

        private const string ApplicationSettingsFile = "ApplicationSettings.json";

        /// <summary>
        /// These are the component classes the program can create. Start matches them by their
        /// name with "Component" removed, as BaseDevice matches its drivers; every component part
        /// in the build adds its class here.
        /// </summary>
        private static readonly ReadOnlyCollection<Type> ComponentsType = new List<Type>
        {
            typeof(PyMCSLauncherComponent),
            typeof(ImageViewerComponent),
            typeof(StageXYZComponent),
            typeof(FilterWheelComponent),
            typeof(IlluminationModuleComponent),
            typeof(AcquisitionControllerComponent),
            typeof(PhotomanipulationComponent),
            typeof(CameraComponent),
            typeof(TimeLapseControllerComponent),
            typeof(JsonCommandServerComponent)
        }.AsReadOnly();

        /// <summary>
        /// Converts settings of older versions, oldest step first.
        /// </summary>
        private static readonly SettingsConversionManager SettingsConversionManager =
            new SettingsConversionManager(new List<ISettingsConverter>
            {
                new SettingsConverterV2_2_0_0(),
                new SettingsConverterV2_2_1_0()
            }.AsReadOnly());

        private readonly IPromptService _promptService;
        private readonly bool _isService;

        private FileMicroscopeSettingsManager _settingsManager;
        private List<IComponent> _components = new List<IComponent>();
        /// <summary>
        /// Components whose Initialize was called, failed or not; only these are disposed.
        /// </summary>
        private List<IComponent> _initializedComponents = new List<IComponent>();
        private bool _isStarted;
        private string _title = "Microscope Control Software";

        /// <param name="settingsDirectory">The Settings folder holding Microscope, Objective,
        /// Drivers and User.</param>
        public MicroscopeControlViewModel(string settingsDirectory, IPromptService promptService, bool isService)
        {
            SettingsDirectory = settingsDirectory;
            _promptService = promptService;
            _isService = isService;
        }

        public string SettingsDirectory { get; }

        public MicroscopeAppServices Services { get; private set; }

        /// <summary>
        /// The created components in the order of MicroscopeSettings.json.
        /// </summary>
        public ReadOnlyCollection<IComponent> Components => _components.AsReadOnly();

        public string Title
        {
            get => _title;
            private set => SetProperty(nameof(Title), ref _title, value);
        }

        /// <summary>
        /// Converts older settings if needed, then reads Microscope/ApplicationSettings.json.
        /// </summary>
        /// <returns>An error message, or null on success.</returns>
        public string LoadApplicationSettings(out ApplicationSettings applicationSettings)
        {
            applicationSettings = null;

            if (SettingsConversionManager.NeedConversion(SettingsDirectory))
            {
                _promptService.ShowInfo("Settings appear to be from an older version. Attempting conversion.");
            }

            var message = SettingsConversionManager.Convert(SettingsDirectory);
            if (message != null)
            {
                return "Application cannot be started. Could not convert application settings. " + message;
            }

            var settingsFile = Path.Combine(SettingsDirectory, MicroscopeSettingsDirectory, ApplicationSettingsFile);
            message = new FileSettingsManager().LoadSettings(settingsFile, out applicationSettings);
            if (message != null)
            {
                return "Application cannot be started. Could not read application settings file '" +
                       ApplicationSettingsFile + "'. " + message;
            }

            return null;
        }

        /// <summary>
        /// The settings sets of one kind: the sub-folder names of Settings/&lt;kind&gt;, sorted.
        /// </summary>
        public ReadOnlyCollection<string> GetSettingsNames(string kindDirectory)
        {
            var directory = Path.Combine(SettingsDirectory, kindDirectory);
            if (!Directory.Exists(directory))
            {
                return new List<string>().AsReadOnly();
            }

            return Directory.GetDirectories(directory)
                            .Select(Path.GetFileName)
                            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                            .ToList()
                            .AsReadOnly();
        }

        /// <summary>
        /// Creates the components listed in the chosen microscope settings, then initializes all,
        /// loads the dependencies of all and starts all, in the listed order. Stops at the first
        /// error; Stop then disposes what was initialized.
        /// </summary>
        /// <param name="reportProgress">Called before each step with the progress in percent and
        /// a message; may be null.</param>
        /// <returns>The first error message, or null when every component has started.</returns>
        public string Start(string microscopeSettings, string objectiveSettings, string driverSettings,
                            string userSettings, Action<double, string> reportProgress = null)
        {
            if (microscopeSettings == null || objectiveSettings == null || driverSettings == null || userSettings == null)
            {
                return "Choose the microscope, objective, driver and user settings.";
            }

            _settingsManager = new FileMicroscopeSettingsManager
            {
                MicroscopeDirectory = Path.Combine(SettingsDirectory, MicroscopeSettingsDirectory, microscopeSettings),
                ObjectiveDirectory = Path.Combine(SettingsDirectory, ObjectiveSettingsDirectory, objectiveSettings),
                DriverDirectory = Path.Combine(SettingsDirectory, DriverSettingsDirectory, driverSettings),
                UserDirectory = Path.Combine(SettingsDirectory, UserSettingsDirectory, userSettings)
            };
            Services = new MicroscopeAppServices(_settingsManager, _promptService, new SimplePermissionManager(_isService));
            Title = "Microscope Control Software" + (_isService ? " - Service Mode" : "") +
                    " - " + microscopeSettings + " / " + objectiveSettings + " / " + userSettings;

            reportProgress?.Invoke(0, "Reading microscope settings...");
            var message = _settingsManager.LoadMicroscopeSettings(out MicroscopeSettings settings);
            if (message != null)
            {
                return "Could not read microscope settings. " + message;
            }

            // Every component makes three steps: initialize, load dependencies and start.
            var stepCount = Math.Max(1, settings.Components.Count * 3);
            var step = 0;

            var labels = new Dictionary<IComponent, string>();
            foreach (var name in settings.Components)
            {
                message = _settingsManager.GetComponentBasicInfo(name, out var type, out var label);
                if (message != null)
                {
                    return "Could not read settings of component '" + name + "'. " + message;
                }

                var componentType = ComponentsType.FirstOrDefault(t => ComponentUtils.GetComponentTypeName(t) == type);
                if (componentType == null)
                {
                    return "Unknown component type '" + type + "' of component '" + name + "'.";
                }

                var component = (IComponent) Activator.CreateInstance(componentType);
                _components.Add(component);
                labels[component] = label;
            }

            for (var i = 0; i < _components.Count; i++)
            {
                var component = _components[i];
                var name = settings.Components[i];
                reportProgress?.Invoke(100.0 * step++ / stepCount, "Initializing " + labels[component] + "...");
                _initializedComponents.Add(component);
                message = component.Initialize(name, labels[component], Services);
                if (message != null)
                {
                    return "Could not initialize component '" + name + "'. " + message;
                }
            }

            var components = _components.AsReadOnly();
            foreach (var component in _components)
            {
                reportProgress?.Invoke(100.0 * step++ / stepCount, "Loading dependencies of " + component.Label + "...");
                message = component.LoadDependencies(components);
                if (message != null)
                {
                    return "Could not load dependencies of component '" + component.Name + "'. " + message;
                }
            }

            foreach (var component in _components)
            {
                reportProgress?.Invoke(100.0 * step++ / stepCount, "Starting " + component.Label + "...");
                message = component.Start();
                if (message != null)
                {
                    return "Could not start component '" + component.Name + "'. " + message;
                }
            }

            reportProgress?.Invoke(100, "Started.");
            _isStarted = true;
            return null;
        }

        /// <summary>
        /// Refreshes the components' view models; called on every tick of the UI timer.
        /// </summary>
        public void Update()
        {
            foreach (var component in _components)
            {
                component.UpdateUI();
            }
        }

        /// <summary>
        /// After a complete start, saves the pending user settings of every component into the
        /// chosen user folder while all of them are frozen; then disposes the initialized
        /// components, last first. A second call does nothing.
        /// </summary>
        /// <returns>The first error message of saving, or null.</returns>
        public string Stop()
        {
            string error = null;

            if (_isStarted)
            {
                var owners = _components.OfType<IUserSettingsOwner>().ToList();
                foreach (var owner in owners)
                {
                    owner.FreezeUserSettings();
                }

                // HasPendingChanges only tells of edits made while frozen, so every owner saves.
                foreach (var owner in owners)
                {
                    var message = owner.SaveUserSettings(_settingsManager.UserDirectory);
                    if (message != null && error == null)
                    {
                        error = "Could not save user settings of component '" + ((IComponent) owner).Name + "'. " + message;
                    }
                }

                foreach (var owner in owners)
                {
                    owner.UnfreezeUserSettings();
                }
            }

            // Dependents come after what they use in the list, so they go first. The program is
            // stopped before any component is disposed, so one that fails to dispose is reported and
            // the others are still disposed, once.
            var initializedComponents = _initializedComponents;
            _isStarted = false;
            _components = new List<IComponent>();
            _initializedComponents = new List<IComponent>();
            for (var i = initializedComponents.Count - 1; i >= 0; i--)
            {
                try
                {
                    initializedComponents[i].Dispose();
                }
                catch (Exception exception)
                {
                    error = error ?? "Could not dispose component '" + initializedComponents[i].Name + "'. " + exception.Message;
                }
            }

            return error;
        }
    }
}
