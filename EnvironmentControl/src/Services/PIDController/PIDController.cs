using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using EnvironmentControl.Services.EnvironmentController;
using EnvironmentControl.Services.PIDController.Models;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Services;

namespace EnvironmentControl.Services.PIDController
{
    /// <summary>
    /// Closed-loop controller for one gas. CO2 drives the CO2 valve and O2 drives the N2 valve, and
    /// learned error integrals are kept per gas-settings key.
    /// </summary>
    public class PIDController : ModifiableObject, IDisposable
    {
        #region Constants

        private const string SettingsPrefix = "PID_Settings";
        private const string EIntegralsSettingsPrefix = "PID_EIntegrals";

        private const int TheadTerminationTimeoutMS = 1000;

        /// <summary>
        /// Loop period in seconds. It is the time step for the integral and derivative terms, and
        /// it is multiplied by 1000 for the wait between passes.
        /// </summary>
        public const int UpdateInterval = 10;

        #endregion

        #region Fields

        private readonly ManualResetEventSlim _stopEvent = new ManualResetEventSlim(false);

        private bool _isInitialized;
        private Thread _executionThread;

        private PIDSettings _settings;
        private PIDEIntegralsSettings _eIntegralsSettings;
        private readonly GasType _gasType;
        private string _gasKey;

        private EnvironmentController.EnvironmentController _environmentController;
        private PIDController _dependentPIDController;

        /// <summary>
        /// These values are null while the controller is stopped. ResetPID clears them all, and
        /// SetValue being non-null is what Running reports.
        /// </summary>
        private double? _currentValue;
        private double? _setValue;
        private double? _controlValue;
        private int _integrationDelayRemaining;

        private double? _e;
        private double? _p;
        private double? _eIntegral;
        private double? _i;
        private double? _eDerivative;
        private double? _d;

        private double? _flowAbsolute;
        private double? _flowRelative;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the measured value of the concentration
        /// </summary>
        public double? CurrentValue
        {
            get => GetProperty(ref _currentValue);
            private set => SetProperty(ref _currentValue, value);
        }

        /// <summary>
        /// Gets the target concentration value
        /// </summary>
        public double? SetValue
        {
            get => GetProperty(ref _setValue);
            private set => SetProperty(ref _setValue, value);
        }

        /// <summary>
        /// Gets the output value of the PID controller which will be used to control the environment
        /// </summary>
        public double? ControlValue
        {
            get => GetProperty(ref _controlValue);
            private set => SetProperty(ref _controlValue, value);
        }

        /// <summary>
        /// Gets the time for which the PID controller integrator should stay inactive when the PID controller starts or the measurement cannot be taken.
        /// </summary>
        public int IntegrationDelay { get; private set; }

        /// <summary>
        /// Gets the time for which the PID controller integrator stayed inactive when the PID controller started or the measurement could not be taken since
        /// </summary>
        public int IntegrationDelayRemaining
        {
            get => GetProperty(ref _integrationDelayRemaining);
            private set => SetProperty(ref _integrationDelayRemaining, value);
        }

        /// <summary>
        /// Gets or sets the Kp coefficient
        /// </summary>
        public double Kp { get; private set; }

        /// <summary>
        /// Gets the value of the error
        /// </summary>
        public double? E
        {
            get => GetProperty(ref _e);
            private set => SetProperty(ref _e, value);
        }

        /// <summary>
        /// Gets the value of the proportional component
        /// </summary>
        public double? P
        {
            get => GetProperty(ref _p);
            private set => SetProperty(ref _p, value);
        }

        /// <summary>
        /// Gets or sets the Ki coefficient
        /// </summary>
        public double Ki { get; private set; }

        /// <summary>
        /// Gets the value of the error integral
        /// </summary>
        public double? EIntegral
        {
            get => GetProperty(ref _eIntegral);
            private set => SetProperty(ref _eIntegral, value);
        }

        /// <summary>
        /// Gets the value of the integral component
        /// </summary>
        public double? I
        {
            get => GetProperty(ref _i);
            private set => SetProperty(ref _i, value);
        }

        /// <summary>
        /// Gets or sets the Kd coefficient
        /// </summary>
        public double Kd { get; private set; }

        /// <summary>
        /// Gets the value of the error derivative
        /// </summary>
        public double? EDerivative
        {
            get => GetProperty(ref _eDerivative);
            private set => SetProperty(ref _eDerivative, value);
        }

        /// <summary>
        /// Gets the value of the derivative component
        /// </summary>
        public double? D
        {
            get => GetProperty(ref _d);
            private set => SetProperty(ref _d, value);
        }


        /// <summary>
        /// Gets the full flow of the controlled gas
        /// </summary>
        public double FlowFull { get; private set; }

        /// <summary>
        /// Gets the absolute flow setting of the controlled gas
        /// </summary>
        public double? FlowAbsolute
        {
            get => GetProperty(ref _flowAbsolute);
            private set => SetProperty(ref _flowAbsolute, value);
        }

        /// <summary>
        /// Gets the relative flow setting of the controlled gas
        /// </summary>
        public double? FlowRelative
        {
            get => GetProperty(ref _flowRelative);
            private set => SetProperty(ref _flowRelative, value);
        }


        /// <summary>
        /// Gets a value indicating whether the PID controller is running
        /// </summary>
        public bool Running => SetValue != null;

        #endregion

        #region Construction and cleanup

        public PIDController(GasType gasType)
        {
            _gasType = gasType;
        }

        /// <summary>
        /// Initializes the object
        /// </summary>
        /// <param name="services">Application services</param>
        /// <param name="settingsDirectory">Path to settings directory</param>
        /// <param name="environmentController">Environment controller</param>
        /// <param name="dependentPIDController">Another PID controller on which this PID controller depends or null</param>
        /// <returns>Error message when the initialization failed, otherwise null</returns>
        public string Initialize(AppServices services, string settingsDirectory, EnvironmentController.EnvironmentController environmentController, PIDController dependentPIDController = null)
        {
            var gasName = GetGasName(_gasType);

            // Load settings => PID
            {
                var filePath = Path.Combine(settingsDirectory, SettingsPrefix + gasName + ".json");
                string error = services.SettingsManager.LoadSettings(filePath, out _settings);

                if (error != null)
                    return "PID settings are not valid. " + error;
            }

            // Load settings => Error integrals
            {
                var filePath = Path.Combine(settingsDirectory, EIntegralsSettingsPrefix + gasName + ".json");
                string error = services.SettingsManager.LoadSettings(filePath, out _eIntegralsSettings);

                if (error != null)
                    return "Learned error integrals settings are not valid. " + error;
            }

            // The learned integrals are owned by this controller, so their changes are reported
            // through it.
            _eIntegralsSettings.SetOwner(this);

            FlowFull = _settings.FlowFull;
            Kp = _settings.Kp;
            Ki = _settings.Ki;
            Kd = _settings.Kd;
            IntegrationDelay = _settings.IntegrationDelay;

            _environmentController = environmentController;
            _dependentPIDController = dependentPIDController;

            _isInitialized = true;

            return null;
        }

        /// <summary>
        /// Start the PID controller
        /// </summary>
        public void Start()
        {
            if (!_isInitialized)
                throw new InvalidOperationException("PID controller is not initialized.");

            double targetValue;
            string gasKey;

            // The key and the target are read under the gas-settings lock so that they belong to
            // the same settings snapshot.
            lock (_environmentController.GasSettings.ObjectLock)
            {
                gasKey = _environmentController.GasSettings.GenerateKey();

                switch (_gasType)
                {
                    case GasType.CO2:
                        targetValue = _environmentController.GasSettings.SetCO2;
                        // When control of this gas is off, Start returns without starting a
                        // thread, and Running stays false.
                        if (!_environmentController.GasSettings.ControlCO2)
                            return;
                        break;

                    case GasType.O2:
                        targetValue = _environmentController.GasSettings.SetO2;
                        if (!_environmentController.GasSettings.ControlO2)
                            return;
                        break;

                    default:
                        throw new InvalidEnumArgumentException($"Unexpected value for gas type: '{_gasType}'");
                }
            }

            lock (ObjectLock)
            {
                if (_executionThread?.IsAlive == true)
                    throw new InvalidOperationException("Environment controller already started.");

                // ResetPID clears SetValue, so it must run before the new target and the learned
                // integral are assigned.
                ResetPID();

                _gasKey = gasKey;

                SetValue = targetValue;
                // The integral starts from the value learned for this settings key. An unknown key
                // starts at 0, so flow learned earlier for the same settings is reused on the
                // first pass.
                EIntegral = _eIntegralsSettings.GetEIntegral(gasKey);
                // The first pass has no previous error, so a zero derivative is supplied there
                // instead of leaving D null.
                EDerivative = 0.0;

                _stopEvent.Reset();

                _executionThread = new Thread(Run);
                _executionThread.Priority = ThreadPriority.AboveNormal;
                _executionThread.Start();
            }
        }

        /// <summary>
        /// Stop the controller
        /// </summary>
        public void Stop()
        {
            if (!_isInitialized)
                throw new InvalidOperationException("PID controller is not initialized.");

            Thread executionThread;

            lock (ObjectLock)
            {
                executionThread = _executionThread;
            }

            // The thread reference is copied under the lock, but Join runs outside it, because the
            // loop takes the same lock on every pass.
            _stopEvent.Set();

            // The thread gets one second to leave its wait. Threads cannot be aborted on .NET, so
            // after that it is left to end on its own and Stop cannot hang.
            executionThread?.Join(TheadTerminationTimeoutMS);

            ResetPID();
        }

        public void Dispose()
        {
            if (!_isInitialized)
                return;

            Stop();
        }

        #endregion

        #region Action handling

        private void ResetPID()
        {
            CurrentValue = null;
            SetValue = null;
            ControlValue = null;
            IntegrationDelayRemaining = IntegrationDelay;
            E = null;
            P = null;
            EIntegral = null;
            I = null;
            EDerivative = null;
            D = null;
            FlowAbsolute = null;
            FlowRelative = null;
        }

        /// <summary>
        /// One pass runs immediately, then one runs every UpdateInterval seconds until stopped. A
        /// missing reading skips the pass and restarts the integration delay.
        /// </summary>
        private void Run()
        {
            double? previousE = null;

            bool isDelayed = true;

            do
            {
                // Reset delay state when current gas is not controled
                if (_dependentPIDController != null && _dependentPIDController.Running && (_dependentPIDController.E == null || Math.Abs(_dependentPIDController.E.Value) > _settings.IntegrationDependentGasErrorThreshold))
                    isDelayed = true;

                double? currentValue;

                switch (_gasType)
                {
                    case GasType.CO2:
                        currentValue = _environmentController.ConcentrationCO2;
                        break;

                    case GasType.O2:
                        currentValue = _environmentController.ConcentrationO2;
                        break;

                    default:
                        throw new InvalidEnumArgumentException($"Unexpected value for gas type: '{_gasType}'");
                }

                if (currentValue == null)
                {
                    // Without a reading, the pass is skipped and the integration delay restarts,
                    // so the controller keeps running and resumes on the next reading. The last
                    // commanded flow is not changed here.
                    isDelayed = true;
                    continue;
                }

                // Readings outside the integration window, or with the lid not reported closed,
                // restart the delay, so no learning happens under those conditions.
                if (currentValue < _settings.IntegrationThresholdMin || currentValue > _settings.IntegrationThresholdMax)
                    isDelayed = true;

                if (_environmentController.IsLidClosed != true)
                    isDelayed = true;

                double flowRelative;

                lock (ObjectLock)
                {
                    // A delay request reloads the full delay. Otherwise the delay counts down in
                    // UpdateInterval steps and is clamped to 0. For example, with a delay of 25,
                    // the remaining value goes 25, 15, 5, 0.
                    if (isDelayed)
                    {
                        IntegrationDelayRemaining = IntegrationDelay;
                        isDelayed = false;
                    }
                    else
                    {
                        if (IntegrationDelayRemaining > UpdateInterval)
                            IntegrationDelayRemaining -= UpdateInterval;
                        else
                            IntegrationDelayRemaining = 0;
                    }

                    // Calculation

                    CurrentValue = currentValue;
                    // The error is measured minus target, so a positive control value means the
                    // concentration is above target. The output is clamped to zero or more before
                    // it is used as flow.
                    E = currentValue - SetValue;
                    P = Kp * E;

                    if (IntegrationDelayRemaining == 0)
                        EIntegral += E * UpdateInterval;
                    I = Ki * EIntegral;

                    if (previousE != null)
                        EDerivative = (E - previousE) / UpdateInterval;
                    previousE = E;
                    D = Kd * EDerivative;

                    ControlValue = P + I + D;

                    // ControlValue is clamped to the range 0 to FlowFull and then scaled to
                    // percent. For example, a ControlValue of 30 with FlowFull 20 gives 100%.
                    FlowAbsolute = Math.Min(Math.Max(ControlValue.Value, 0.0), FlowFull);
                    FlowRelative = FlowAbsolute / FlowFull * 100.0;
                    flowRelative = FlowRelative.Value;

                    // The integral is stored on every pass, even while integration is held, so the
                    // learned value always matches the current one.
                    _eIntegralsSettings.UpdateEIntegral(_gasKey, EIntegral.Value);
                }

                // The valve is commanded outside the lock so that slow device I/O does not block
                // readers of the controller state.
                switch (_gasType)
                {
                    case GasType.CO2:
                        _environmentController.SetCO2Flow(flowRelative);
                        break;

                    case GasType.O2:
                        _environmentController.SetN2Flow(flowRelative);
                        break;

                    default:
                        throw new InvalidEnumArgumentException($"Unexpected value for gas type: '{_gasType}'");
                }
            }
            while (!_stopEvent.Wait(UpdateInterval * 1000));
        }

        /// <summary>
        /// Checks whether the CO2 PID controller has not exceeded the expected limits to reach the goal value of CO2 relative to the current goal value of O2.
        /// Returns an error message if the learned values have exceeded the acceptable limit or null if the learned values are within the limits.
        /// </summary>
        public string CheckLearnedFlow()
        {
            if (!_isInitialized)
                throw new InvalidOperationException("PID controller is not initialized.");

            if (_gasType != GasType.CO2)
                return null;

            lock (_environmentController.GasSettings.ObjectLock)
            {
                if (!_environmentController.GasSettings.ControlCO2 || _environmentController.GasSettings.ControlO2)
                    return null;

                var gasSettingsKey = _environmentController.GasSettings.GenerateKey();
                var eIntegral = _eIntegralsSettings.GetEIntegral(gasSettingsKey);

                if (Ki * eIntegral > _eIntegralsSettings.FlowExcessThreshold)
                    return $"Learned flow of CO2 is unexpectedly high for concentration of {_environmentController.GasSettings.SetCO2:F1}%.";
            }

            return null;
        }

        /// <summary>
        /// Resets the currently learned flow values
        /// </summary>
        public void ResetCurrentLearnedFlow()
        {
            if (!_isInitialized)
                throw new InvalidOperationException("PID controller is not initialized.");

            // Only the entry for the current gas-settings key is removed. ResetLearnedFlow clears
            // all keys.
            var gasKey = _environmentController.GasSettings.GenerateKey();
            _eIntegralsSettings.Reset(gasKey);
        }

        /// <summary>
        /// Resets the learned flow values
        /// </summary>
        public void ResetLearnedFlow()
        {
            if (!_isInitialized)
                throw new InvalidOperationException("PID controller is not initialized.");

            _eIntegralsSettings.Reset();
        }

        #endregion

        #region Settings handling

        /// <summary>
        /// Only the learned integrals are saved. The PID settings file is read but never written
        /// here.
        /// </summary>
        public string SaveSettings(SoftwareCommon.Services.SettingsManager.ISettingsManager settingsManager, string settingsDirectory)
        {
            if (!_isInitialized)
                return null;

            var gasName = GetGasName(_gasType);
            var filePath = Path.Combine(settingsDirectory, EIntegralsSettingsPrefix + gasName + ".json");
            return settingsManager.SaveSettings(filePath, _eIntegralsSettings);
        }

        #endregion

        #region Utilities

        private static string GetGasName(GasType gasType)
        {
            switch (gasType)
            {
                case GasType.CO2: return "CO2";
                case GasType.O2: return "O2";
                default: throw new InvalidEnumArgumentException($"Unexpected value for gas type: '{gasType}'");
            }
        }

        #endregion

        #region Nested types

        public enum GasType
        {
            CO2 = 0,
            O2 = 1
        }

        #endregion
    }
}
