/*
 * Root view model for the main window: it builds the five child view models from one shared
 * EnvironmentController and the two PID controllers, forwards each timer tick to all of them
 * through Update, and exposes two commands. The calibrate command picks an action from a
 * CalibrateActions parameter and calls the controller; the reset command, after confirmation,
 * resets learned flow on both PID view models.
 */
using EnvironmentControl.Models.Settings;
using EnvironmentControl.Services.EnvironmentController;
using EnvironmentControl.Services.PIDController;
using EnvironmentControl.UI.GasPlot;
using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;

namespace EnvironmentControl.UI
{
    public class EnvironmentControlViewModel : BaseViewModel
    {
        #region Attributes

        private readonly AppServices _services;
        private readonly EnvironmentController _environmentController;

        #endregion

        #region Constructor and initialization

        /// <summary>
        /// Default constructor.
        /// </summary>
        public EnvironmentControlViewModel(AppServices services, EnvironmentController environmentController, PIDController co2PIDController, PIDController o2PIDController)
        {
            _services = services;
            _environmentController = environmentController;
            // Only the settings child receives the services, for its prompts; the status child
            // gets both PID controllers to scale raw flows.
            GasSettings = new GasSettingsViewModel(environmentController, co2PIDController, o2PIDController, services);
            GasStatus = new GasStatusViewModel(environmentController, co2PIDController, o2PIDController);
            GasPlot = new GasPlotViewModel(environmentController);
            CO2PIDController = new PIDControllerViewModel(co2PIDController);
            O2PIDController = new PIDControllerViewModel(o2PIDController);

            // Calibrate takes the command parameter, which the binding must supply as a
            // CalibrateActions value; ResetLearnedFlow takes none.
            CalibrateCommand = new ViewModelCommand(Calibrate);
            ResetLearnedFlowCommand = new ViewModelCommand(ResetLearnedFlow);
        }

        #endregion

        #region Properties

        /// <summary>
        /// The ViewModel for the <see cref="GasSettings"/>.
        /// </summary>
        public GasSettingsViewModel GasSettings { get; }

        /// <summary>
        /// The ViewModel for the <see cref="GasStatus"/>.
        /// </summary>
        public GasStatusViewModel GasStatus { get; }

        /// <summary>
        /// The ViewModel for the <see cref="GasPlot"/>.
        /// </summary>
        public GasPlotViewModel GasPlot { get; }

        /// <summary>
        /// The ViewModel for the <see cref="CO2PIDController"/>.
        /// </summary>
        public PIDControllerViewModel CO2PIDController { get; }

        /// <summary>
        /// The ViewModel for the <see cref="O2PIDController"/>.
        /// </summary>
        public PIDControllerViewModel O2PIDController { get; }

        /// <summary>
        /// Calibrates the sensor of CO2 or sets a fixed calibration flow.
        /// </summary>
        public ViewModelCommand CalibrateCommand { get; }

        /// <summary>
        /// Reset learned flow of the current measured concentrations of all of the CO2 and O2 sets.
        /// </summary>
        public ViewModelCommand ResetLearnedFlowCommand { get; }


        #endregion

        #region Methods

        /// <summary>
        /// Updates all the UI elements.
        /// </summary>
        public void Update()
        {
            // Called by the App timer every 25 ms on the dispatcher thread; each child refreshes
            // itself from the controllers.
            GasSettings.Update();
            GasStatus.Update();
            GasPlot.Update();
            CO2PIDController.Update();
            O2PIDController.Update();
        }

        private void Calibrate(object parameter)
        {
            // Any parameter that is not a boxed CalibrateActions, null included, is rejected with
            // ArgumentNullException.
            if (!(parameter is CalibrateActions))
            {
                throw new System.ArgumentNullException(nameof(parameter), $"Parameter must be of type {nameof(CalibrateActions)}.");
            }

            switch ((CalibrateActions) parameter)
            {
                case CalibrateActions.CO2Sensor:
                    // Ask user before calibration
                    if (!
                        _services.PromptService.AskYesNoQuestion(
                            "Before sensor calibration the lid must be opened for\nmore than 10 minutes.\n\nContinue calibration?"))
                    {
                        return;
                    }

                    // A non-null message means calibration failed and is shown as an error; null
                    // means success.
                    var message = _environmentController.CalibrateCO2Sensor();
                    if (message != null)
                    {
                        _services.PromptService.ShowError(message);
                    }

                    break;

                case CalibrateActions.SetCO2Flow100:

                    // The fixed values 100, 10 and 1 are passed as they are; their scale is
                    // defined by SetCO2Flow and SetN2Flow.
                    _environmentController.SetCO2Flow(100);
                    break;

                case CalibrateActions.SetCO2Flow10:

                    _environmentController.SetCO2Flow(10);
                    break;

                case CalibrateActions.SetCO2Flow1:

                    _environmentController.SetCO2Flow(1);
                    break;

                case CalibrateActions.SetN2Flow100:

                    _environmentController.SetN2Flow(100);
                    break;

                case CalibrateActions.SetN2Flow10:

                    _environmentController.SetN2Flow(10);
                    break;

                case CalibrateActions.SetN2Flow1:

                    _environmentController.SetN2Flow(1);
                    break;

                case CalibrateActions.StopFlow:

                    // The same call is used by GasSettingsViewModel.Stop to zero the flow.
                    _environmentController.StopFlow();
                    break;

                default:
                    // Reached by numeric values cast to CalibrateActions that match no named case.
                    throw new System.ComponentModel.InvalidEnumArgumentException($"Unexpected value for action: '{(CalibrateActions) parameter}'");
            }
        }

        private void ResetLearnedFlow()
        {
            // Both gases are reset together; there is no per-gas option here.
            if (!_services.PromptService.AskYesNoQuestion("You're about to reset the learned flow for all concentrations of CO2 and O2. Are you sure?"))
            {
                return;
            }

            // Resets go through the PID view models, which wrap the controllers.
            CO2PIDController.ResetLearnedFlow();
            O2PIDController.ResetLearnedFlow();
        }

        #endregion
    }
}
