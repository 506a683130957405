/*
 * Talks to two gas sensors and a gas valve block through three drivers, and keeps the gas settings
 * that it loads from a JSON file. Initialize builds the drivers and loads the settings. Until it
 * succeeds, Start, calibration and the flow methods throw, and Dispose and SaveSettings do
 * nothing. Start launches one background thread that polls the drivers about once a second and
 * publishes their readings through properties. Callers such as the PID controllers read these
 * properties and command flows back through SetCO2Flow and SetN2Flow. Dispose stops the polling
 * thread, zeroes both flows and then disposes the drivers, in that order.
 */
using System;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Services;
using System.Threading;
using EnvironmentControl.Services.Drivers;
using EnvironmentControl.Services.EnvironmentController.Models;
using SoftwareCommon.Services.SettingsConverter;
using System.IO;

namespace EnvironmentControl.Services.EnvironmentController
{
    public class EnvironmentController : ModifiableObject, IDisposable
    {
        #region Constants

        /// <summary>
        /// The same file name is used by Initialize to load and by SaveSettings to write, so both
        /// always target one file in the given directory.
        /// </summary>
        private const string GasSettingsFileName = "GasSettings.json";

        private const int TheadTerminationTimeoutMS = 1000;
        private const int ThreadSleepTimeMS = 1000;

        #endregion

        #region Fields

        private readonly ManualResetEventSlim _stopEvent = new ManualResetEventSlim(false);

        private GasSensorDriverSNC1 _co2SensorDriver;
        private GasSensorDriverSNO1 _o2SensorDriver;
        private GasValveBlockDriverGVB1 _gasValveBlockDriver;

        private bool _isInitialized;
        private Thread _executionThread;

        private double? _concentrationCO2;
        private double? _concentrationO2;
        private int? _flowCO2;
        private int? _flowN2;
        private bool? _isLidClosed;

        private bool _canSetCO2;
        private bool _canSetN2;

        #endregion

        #region Properties

        public GasSettings GasSettings { get; private set; }

        public double? ConcentrationCO2
        {
            get => GetProperty(ref _concentrationCO2);
            private set => SetProperty(ref _concentrationCO2, value);
        }

        public double? ConcentrationO2
        {
            get => GetProperty(ref _concentrationO2);
            private set => SetProperty(ref _concentrationO2, value);
        }


        public int? FlowCO2
        {
            get => GetProperty(ref _flowCO2);
            private set => SetProperty(ref _flowCO2, value);
        }

        public int? FlowN2
        {
            get => GetProperty(ref _flowN2);
            private set => SetProperty(ref _flowN2, value);
        }


        public bool? IsLidClosed
        {
            get => GetProperty(ref _isLidClosed);
            private set => SetProperty(ref _isLidClosed, value);
        }


        public bool CanSetCO2
        {
            get => GetProperty(ref _canSetCO2);
            private set => SetProperty(ref _canSetCO2, value);
        }

        public bool CanSetN2
        {
            get => GetProperty(ref _canSetN2);
            private set => SetProperty(ref _canSetN2, value);
        }

        #endregion

        #region Construction and cleanup

        /// <summary>
        /// Initializes the object
        /// </summary>
        /// <param name="applicationSettings">Application settings</param>
        /// <param name="services">Application services</param>
        /// <param name="settingsDirectory">Path to settings directory</param>
        /// <returns>Error message when the initialization failed, otherwise null</returns>
        public string Initialize(EnvironmentControl.Models.Settings.ApplicationSettings applicationSettings, AppServices services, string settingsDirectory)
        {
            _co2SensorDriver = new GasSensorDriverSNC1(20, applicationSettings.RequestCO2, applicationSettings.FactorCO2, applicationSettings.RegExCO2, applicationSettings.COMCO2);
            _o2SensorDriver = new GasSensorDriverSNO1(10, applicationSettings.RequestO2, applicationSettings.FactorO2, applicationSettings.RegExO2, applicationSettings.COMO2);
            _gasValveBlockDriver = new GasValveBlockDriverGVB1(applicationSettings.COMGasValveBlock);

            // Load settings
            {
                var filePath = Path.Combine(settingsDirectory, GasSettingsFileName);
                // LoadUserSettings reports failure through a non-null message rather than an
                // exception, and GasSettings is only assigned after that message is checked.
                string error = services.SettingsManager.LoadUserSettings(filePath, out GasSettings gasSettings);

                // Returning here leaves GasSettings unassigned and _isInitialized false, so every
                // other public method treats the controller as not initialized.
                if (error != null)
                    return "Gas settings are not valid. " + error;

                GasSettings = gasSettings;
            }

            GasSettings.SetOwner(this);

            // The flag is set last, so it is true only when the drivers exist and the settings
            // loaded.
            _isInitialized = true;

            return null;
        }

        /// <summary>
        /// Starts the object
        /// </summary>
        public void Start()
        {
            if (!_isInitialized)
                throw new InvalidOperationException("Environment controller is not initialized.");

            lock (ObjectLock)
            {
                // The check and the new assignment happen under the same lock, so two concurrent
                // Start calls cannot both pass and create two polling threads.
                if (_executionThread?.IsAlive == true)
                    throw new InvalidOperationException("Environment controller already started.");

                _executionThread = new Thread(Run);
                _executionThread.Priority = ThreadPriority.AboveNormal;
                _executionThread.Start();
            }
        }

        public void Dispose()
        {
            if (!_isInitialized)
                return;

            Thread executionThread;

            // The thread reference is taken under the lock that Start uses, so Dispose sees a
            // fully assigned thread or none.
            lock (ObjectLock)
            {
                executionThread = _executionThread;
            }

            // Setting the event makes the Wait in Run return true, so the loop exits after the
            // pass it is in.
            _stopEvent.Set();

            // The thread gets one second to leave its wait (threads cannot be aborted on .NET).
            // Flow is stopped after the polling thread is gone, and the drivers are disposed last.
            executionThread?.Join(TheadTerminationTimeoutMS);

            // StopFlow writes zero relative flow for CO2 and then N2. Its own initialization check
            // cannot throw here, because Dispose has already returned for an uninitialized
            // controller.
            StopFlow();

            _co2SensorDriver.Dispose();
            _o2SensorDriver.Dispose();
            _gasValveBlockDriver.Dispose();
        }

        #endregion

        #region Action handling

        /// <summary>
        /// The do-while runs one pass at once and then one pass per ThreadSleepTimeMS. Wait returns
        /// false on timeout, which continues the loop, and true once the stop event is set.
        /// Disconnected drivers get BeginConnect on every pass, so a lost connection is retried
        /// about once a second.
        /// </summary>
        private void Run()
        {
            do
            {
                if (!_co2SensorDriver.Connected)
                    _co2SensorDriver.BeginConnect();

                if (!_o2SensorDriver.Connected)
                    _o2SensorDriver.BeginConnect();

                if (!_gasValveBlockDriver.Connected)
                    _gasValveBlockDriver.BeginConnect();

                // Readings are copied as the drivers report them, without conversion.
                // PIDController reads ConcentrationCO2, ConcentrationO2 and IsLidClosed from these
                // properties.
                ConcentrationCO2 = _co2SensorDriver.ConcentrationCO2;
                ConcentrationO2 = _o2SensorDriver.ConcentrationO2;
                FlowCO2 = _gasValveBlockDriver.FlowCO2;
                FlowN2 = _gasValveBlockDriver.FlowN2;
                IsLidClosed = _gasValveBlockDriver.LidStatus;

                // Each gas needs its own sensor and the valve block. For example, if the valve
                // block is disconnected, both flags become false even while both sensors are
                // connected.
                CanSetCO2 = _co2SensorDriver.Connected && _gasValveBlockDriver.Connected;
                CanSetN2 = _o2SensorDriver.Connected && _gasValveBlockDriver.Connected;
            }
            while (!_stopEvent.Wait(ThreadSleepTimeMS));
        }

        public string CalibrateCO2Sensor()
        {
            if (!_isInitialized)
                throw new InvalidOperationException("Environment controller is not initialized.");

            return _co2SensorDriver.Calibrate();
        }

        /// <summary>
        /// The value is passed to the driver unchanged. PIDController sends a relative flow between
        /// 0 and 100 percent.
        /// </summary>
        public void SetCO2Flow(double flow)
        {
            if (!_isInitialized)
                throw new InvalidOperationException("Environment controller is not initialized.");

            _gasValveBlockDriver.SetCO2Flow(flow);
        }

        public void SetN2Flow(double flow)
        {
            if (!_isInitialized)
                throw new InvalidOperationException("Environment controller is not initialized.");

            _gasValveBlockDriver.SetN2Flow(flow);
        }

        /// <summary>
        /// This also runs during Dispose, after the polling thread has been joined.
        /// </summary>
        public void StopFlow()
        {
            if (!_isInitialized)
                throw new InvalidOperationException("Environment controller is not initialized.");

            _gasValveBlockDriver.SetCO2Flow(0.0);
            _gasValveBlockDriver.SetN2Flow(0.0);
        }

        #endregion

        #region Settings handling

        /// <summary>
        /// It returns null without writing when not initialized. Otherwise it returns the settings
        /// manager's result for the same file that Initialize loaded.
        /// </summary>
        public string SaveSettings(SoftwareCommon.Services.SettingsManager.ISettingsManager settingsManager, string settingsDirectory)
        {
            if (!_isInitialized)
                return null;

            var filePath = Path.Combine(settingsDirectory, GasSettingsFileName);
            return settingsManager.SaveSettings(filePath, GasSettings);
        }

        #endregion
    }
}
