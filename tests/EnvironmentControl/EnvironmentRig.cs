using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using EnvironmentControl.Models.Settings;
using EnvironmentControl.Services.EnvironmentController;
using EnvironmentControl.Services.PIDController;
using EnvironmentControl.Services.SettingsConverter;
using SerialDevices;
using SoftwareCommon.Services;
using SoftwareCommon.Services.PermissionManager;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Services.SettingsManager;
using SoftwareCommon.Utilities;
using Xunit;

namespace MicroscopeTests
{
    /// <summary>
    /// The environment control joined as App.OnStartup joins it, over a copy of the shipped
    /// Settings/Environment whose port names are set to pseudo-terminal stand-ins of the CO2 sensor,
    /// the O2 sensor and the valve block.
    /// </summary>
    internal sealed class EnvironmentRig : IDisposable
    {
        /// <summary>
        /// One manager instance serves both the loading in Start and the saving in Stop.
        /// </summary>
        private readonly ISettingsManager _settingsManager = new FileSettingsManager();
        /// <summary>
        /// Lets Stop run its save-and-dispose once per Start, so Dispose after an explicit Stop, or
        /// on a rig never started, does nothing to the controllers.
        /// </summary>
        private bool _started;

        public EnvironmentRig(double co2Reading = 415, double o2Reading = 20.92)
        {
            // The "N" format gives 32 hex digits without hyphens, so every rig has a directory of
            // its own.
            SettingsDirectory = Path.Combine(Path.GetTempPath(), "EnvironmentControl_" + Guid.NewGuid().ToString("N"));
            ShippedSettingsRig.CopyDirectory(Path.Combine(ShippedSettingsRig.ShippedSettingsDirectory, "Environment"), SettingsDirectory);

            CO2Sensor = GasSensorStandIn.CO2(co2Reading, Path.Combine(SettingsDirectory, "co2"));
            O2Sensor = GasSensorStandIn.O2(o2Reading, Path.Combine(SettingsDirectory, "o2"));
            ValveBlock = new GasValveBlockStandIn(Path.Combine(SettingsDirectory, "gvb"));
            SetSetting("ApplicationSettings.json", "COMCO2", CO2Sensor.PortName);
            SetSetting("ApplicationSettings.json", "COMO2", O2Sensor.PortName);
            SetSetting("ApplicationSettings.json", "COMGasValveBlock", ValveBlock.PortName);
        }

        public string SettingsDirectory { get; }

        public GasSensorStandIn CO2Sensor { get; }

        public GasSensorStandIn O2Sensor { get; }

        public GasValveBlockStandIn ValveBlock { get; }

        public TestPromptService Prompt { get; } = new TestPromptService();

        public EnvironmentController Environment { get; private set; }

        public PIDController CO2PID { get; private set; }

        public PIDController O2PID { get; private set; }

        /// <summary>
        /// Edits the file on disk, so it affects the controllers only when called before Start
        /// reads the files.
        /// </summary>
        public void SetSetting(string file, string property, object value)
        {
            Json.SetProperty(Path.Combine(SettingsDirectory, file), property, value);
        }

        /// <summary>
        /// Converts and loads the settings, starts the environment controller and initializes both PID
        /// controllers, then waits for both readings and the valve block.
        /// </summary>
        public void Start()
        {
            // Conversion comes first, as in App, so the loader sees settings at the current
            // version; a null return means success.
            var conversionManager = new SettingsConversionManager(
                new List<ISettingsConverter> { new SettingsConverterV2_2_0_0() }.AsReadOnly());
            Assert.Null(conversionManager.Convert(SettingsDirectory));
            Assert.Null(_settingsManager.LoadSettings(Path.Combine(SettingsDirectory, "ApplicationSettings.json"),
                                                      out ApplicationSettings applicationSettings, false));

            var services = new AppServices(_settingsManager, Prompt, new SimplePermissionManager(false));
            Environment = new EnvironmentController();
            Assert.Null(Environment.Initialize(applicationSettings, services, SettingsDirectory));
            Environment.Start();
            _started = true;

            // CO2PID must be initialized before O2PID, which receives it as its last argument.
            CO2PID = new PIDController(PIDController.GasType.CO2);
            O2PID = new PIDController(PIDController.GasType.O2);
            Assert.Null(CO2PID.Initialize(services, SettingsDirectory, Environment, null));
            Assert.Null(O2PID.Initialize(services, SettingsDirectory, Environment, CO2PID));

            // Start returns once both valves can be set and the lid state is known; gas readings
            // are not part of this condition.
            WaitFor(() => Environment.CanSetCO2 && Environment.CanSetN2 && Environment.IsLidClosed != null);
        }

        /// <summary>
        /// Saves and disposes as App.Stop does.
        /// </summary>
        public void Stop()
        {
            if (!_started)
            {
                return;
            }

            // Cleared before saving, so a failure below does not make a later Dispose repeat the
            // work.
            _started = false;
            // All three saves run before anything is disposed, and their errors are checked only
            // after disposal.
            var errors = new[]
            {
                Environment.SaveSettings(_settingsManager, SettingsDirectory),
                CO2PID?.SaveSettings(_settingsManager, SettingsDirectory),
                O2PID?.SaveSettings(_settingsManager, SettingsDirectory)
            };
            // Their threads keep the test host alive, so they are disposed before anything is checked.
            Environment.Dispose();
            CO2PID?.Dispose();
            O2PID?.Dispose();
            Assert.All(errors, Assert.Null);
        }

        public void Dispose()
        {
            try
            {
                Stop();
            }
            finally
            {
                CO2Sensor.Dispose();
                O2Sensor.Dispose();
                ValveBlock.Dispose();
                Directory.Delete(SettingsDirectory, true);
            }
        }

        /// <summary>
        /// Checks the condition before each 20 ms sleep, so a condition that is already true
        /// returns at once; with the 8000 ms default that allows about 400 polls before the
        /// assertion fails.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int timeoutMS = 8000)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(stopwatch.ElapsedMilliseconds < timeoutMS, "Condition not met in time.");
                Thread.Sleep(20);
            }
        }
    }
}
