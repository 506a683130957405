/*
 * Shows live gas readings: it treats the EnvironmentController itself as its model and, whenever
 * the base reports a model change, rewrites five display strings from it. Each nullable reading
 * becomes "N/A" when absent. Raw flows are scaled by the full-scale flow of a PID controller, CO2
 * with the CO2 controller and N2 with the O2 controller.
 */
using EnvironmentControl.Services.EnvironmentController;
using EnvironmentControl.Services.PIDController;
using SoftwareCommon.UI.Core;

namespace EnvironmentControl.UI
{
    public class GasStatusViewModel : BaseEditionViewModel<EnvironmentController>
    {
        #region Attributes

        /// <summary>
        /// Used only for their FlowFull values when scaling flows.
        /// </summary>
        private readonly PIDController _co2PIDController;
        private readonly PIDController _o2PIDController;

        #endregion
        #region Constructor and initialization

        /// <summary>
        /// Default constructor.
        /// </summary>
        public GasStatusViewModel(EnvironmentController environmentController, PIDController co2PIDController, PIDController o2PIDController)
            : base(environmentController)
        {
            _co2PIDController = co2PIDController;
            _o2PIDController = o2PIDController;
        }
        #endregion

        #region Properties

        private string _currentCO2;
        /// <summary>
        /// Concentration of CO2 currently measured by the CO2 sensor.
        /// </summary>
        public string CurrentCO2
        {
            get => _currentCO2;
            private set
            {
                // Skips the change notification when the text is unchanged.
                if (_currentCO2 == value)
                {
                    return;
                }

                SetProperty(nameof(CurrentCO2), ref _currentCO2, value);
            }
        }

        private string _currentO2;
        /// <summary>
        /// Concentration of O2 currently measured by the O2 sensor.
        /// </summary>
        public string CurrentO2
        {
            get => _currentO2;
            private set
            {
                if (_currentO2 == value)
                {
                    return;
                }

                SetProperty(nameof(CurrentO2), ref _currentO2, value);
            }
        }

        private string _flowCO2;
        /// <summary>
        /// The current flow of CO2.
        /// </summary>
        public string FlowCO2
        {
            get => _flowCO2;
            private set
            {
                if (_flowCO2 == value)
                {
                    return;
                }

                SetProperty(nameof(FlowCO2), ref _flowCO2, value);
            }
        }

        private string _flowN2;
        /// <summary>
        /// The current flow of N2.
        /// </summary>
        public string FlowN2
        {
            get => _flowN2;
            private set
            {
                if (_flowN2 == value)
                {
                    return;
                }

                SetProperty(nameof(FlowN2), ref _flowN2, value);
            }
        }

        private string _lidStatus;
        /// <summary>
        /// The lid status. Can be "Closed", "Opened" or "N/A".
        /// </summary>
        public string LidStatus
        {
            get => _lidStatus;
            private set
            {
                if (_lidStatus == value)
                {
                    return;
                }

                SetProperty(nameof(LidStatus), ref _lidStatus, value);
            }
        }

        #endregion

        #region Methods

        protected override void OnModelChanged()
        {
            base.OnModelChanged();

            // Two decimals plus a percent sign, for example 20.946 becomes "20.95%"; a null
            // reading shows "N/A".
            CurrentCO2 = Model.ConcentrationCO2 != null ? $"{Model.ConcentrationCO2:F2}%" : "N/A";
            CurrentO2 = Model.ConcentrationO2 != null ? $"{Model.ConcentrationO2:F2}%" : "N/A";

            // The raw value over 10000 is the fraction of full scale, times FlowFull: raw 5000
            // with FlowFull 200 gives 0.5 × 200 = "100.00 ml/min". The double divisor keeps the
            // division from truncating.
            FlowCO2 = Model.FlowCO2 != null ? $"{(Model.FlowCO2 / (double)10000) * _co2PIDController.FlowFull:F2} ml/min" : "N/A";
            // N2 flow is scaled by the O2 controller's FlowFull.
            FlowN2 = Model.FlowN2 != null ? $"{(Model.FlowN2 / (double)10000) * _o2PIDController.FlowFull:F2} ml/min" : "N/A";
            // Null means the lid state is unknown; true shows "Closed", false "Opened".
            LidStatus = Model.IsLidClosed != null ? (Model.IsLidClosed.Value ? "Closed" : "Opened") : "N/A";
        }

        #endregion
    }
}
