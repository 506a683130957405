/*
 * Turns a PIDController into display strings for a view. Six settings are formatted once in the
 * constructor and never refreshed. Every other value is recomputed in OnModelChanged, the only
 * place their private setters are called. All formatting goes through the NumberToString
 * overloads, which show "N/A" for a null value. ResetLearnedFlow is the only call that passes from
 * this view model back to the controller.
 */
using SoftwareCommon.UI.Core;
using EnvironmentControl.Services.PIDController;
using System.Runtime.CompilerServices;

namespace EnvironmentControl.UI {
    public class PIDControllerViewModel : BaseEditionViewModel<PIDController> {
        private string _currentValue;
        private string _setValue;
        private string _controlValue;

        /// <summary>
        /// Reads the gains, full flow, interval and integration delay once. Later changes to these
        /// on the controller do not show until a new view model is built, because these properties
        /// are get-only.
        /// </summary>
        public PIDControllerViewModel(PIDController pidController)
            : base(pidController) {
            Kp = NumberToString(pidController.Kp);
            Ki = NumberToString(pidController.Ki);
            Kd = NumberToString(pidController.Kd);
            FullFlow = NumberToString(pidController.FlowFull, 2, "ml/min");
            // The interval is the controller's fixed update interval.
            Interval = NumberToString(PIDController.UpdateInterval, "s");
            IntegrationDelay = NumberToString(pidController.IntegrationDelay, "s");
        }

        public string CurrentValue {
            get { return _currentValue; }
            // Compares first so that an unchanged string skips SetProperty; the other changing
            // properties below follow the same pattern.
            private set {
                if (_currentValue == value)
                    return;
                SetProperty(nameof(CurrentValue), ref _currentValue, value);
            }
        }

        public string SetValue {
            get { return _setValue; }
            private set {
                if (_setValue == value)
                    return;
                SetProperty(nameof(SetValue), ref _setValue, value);
            }
        }

        public string ControlValue {
            get { return _controlValue; }
            private set {
                if (_controlValue == value)
                    return;
                SetProperty(nameof(ControlValue), ref _controlValue, value);
            }
        }

        public string Interval { get; }

        public string IntegrationDelay { get; }

        private string _integrationDelayRemaining;
        public string IntegrationDelayRemaining {
            get { return _integrationDelayRemaining; }
            private set {
                if (_integrationDelayRemaining == value)
                    return;
                SetProperty(nameof(IntegrationDelayRemaining), ref _integrationDelayRemaining, value);
            }
        }

        public string Kp { get; }

        private string _e;
        public string E {
            get { return _e; }
            private set {
                if (_e == value)
                    return;
                SetProperty(nameof(E), ref _e, value);
            }
        }

        private string _p;
        public string P {
            get { return _p; }
            private set {
                if (_p == value)
                    return;
                SetProperty(nameof(P), ref _p, value);
            }
        }

        public string Ki { get; }

        private string _eIntegral;
        public string EIntegral {
            get { return _eIntegral; }
            private set {
                if (_eIntegral == value)
                    return;
                SetProperty(nameof(EIntegral), ref _eIntegral, value);
            }
        }

        private string _i;
        public string I {
            get { return _i; }
            private set {
                if (_i == value)
                    return;
                SetProperty(nameof(I), ref _i, value);
            }
        }

        public string Kd { get; }

        private string _eDerivative;
        public string EDerivative {
            get { return _eDerivative; }
            private set {
                if (_eDerivative == value)
                    return;
                SetProperty(nameof(EDerivative), ref _eDerivative, value);
            }
        }

        private string _d;
        public string D {
            get { return _d; }
            private set {
                if (_d == value)
                    return;
                SetProperty(nameof(D), ref _d, value);
            }
        }

        public string FullFlow { get; }

        private string _flowAbsolute;
        public string FlowAbsolute {
            get { return _flowAbsolute; }
            private set {
                if (_flowAbsolute == value)
                    return;
                SetProperty(nameof(FlowAbsolute), ref _flowAbsolute, value);
            }
        }

        private string _flowRelative;
        public string FlowRelative {
            get { return _flowRelative; }
            private set {
                if (_flowRelative == value)
                    return;
                SetProperty(nameof(FlowRelative), ref _flowRelative, value);
            }
        }

        /// <summary>
        /// Forwards the call to the controller; the displayed values change only when
        /// OnModelChanged next runs.
        /// </summary>
        public void ResetLearnedFlow() {
            Model.ResetLearnedFlow();
        }

        /// <summary>
        /// Uses the default ToString, so the number of digits shown is not fixed and the format
        /// follows the current culture.
        /// </summary>
        private static string NumberToString(double? value) {
            return value?.ToString() ?? ("N/A");
        }

        /// <summary>
        /// Fixed-point with the given number of decimals, rounded: 12.3456 with 3 digits gives
        /// "12.346".
        /// </summary>
        private static string NumberToString(double? value, int digits) {
            return value?.ToString($"F{digits}") ?? ("N/A");
        }

        /// <summary>
        /// The unit is appended only when there is a value, so null gives plain "N/A" without a
        /// unit.
        /// </summary>
        private static string NumberToString(double? value, string unit) {
            return value != null ? NumberToString(value) + " " + unit : ("N/A");
        }

        /// <summary>
        /// For example, 4.5 with 2 digits and "ml/min" gives "4.50 ml/min", and null gives "N/A".
        /// </summary>
        private static string NumberToString(double? value, int digits, string unit) {
            return value != null ? NumberToString(value, digits) + " " + unit : ("N/A");
        }

        /// <summary>
        /// Runs the base handling first, then reformats every changing value from the model; the
        /// strings set in the constructor are left as they are.
        /// </summary>
        protected override void OnModelChanged() {
            base.OnModelChanged();
            // Percent values here use 3 decimals, and the control value uses 2 decimals in ml/min.
            CurrentValue = NumberToString(Model.CurrentValue, 3, "%");
            SetValue = NumberToString(Model.SetValue, 3, "%");
            ControlValue = NumberToString(Model.ControlValue, 2, "ml/min");

            IntegrationDelayRemaining = NumberToString(Model.IntegrationDelayRemaining, "s");

            E = NumberToString(Model.E, 3, "%");
            P = NumberToString(Model.P, 2);

            // The unit strings are literal labels; EIntegral uses 1 decimal and EDerivative uses
            // 4.
            EIntegral = NumberToString(Model.EIntegral, 1, "%s");
            I = NumberToString(Model.I, 2);

            EDerivative = NumberToString(Model.EDerivative, 4, "%s⁻¹");
            D = NumberToString(Model.D, 2);

            // FlowAbsolute uses ml/min like ControlValue, and FlowRelative is a percentage with 2
            // decimals.
            FlowAbsolute = NumberToString(Model.FlowAbsolute, 2, "ml/min");
            FlowRelative = NumberToString(Model.FlowRelative, 2, "%");
        }
    }
}
