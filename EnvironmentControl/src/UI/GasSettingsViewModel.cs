/*
 * Edits the gas settings held by the environment controller using the base edit cycle:
 * LoadModelToEdition formats the model into edit fields, and SaveToModel writes them back.
 * Set-point validators only check a gas whose control toggle is on. Update polls whether either
 * PID controller is running and whether the controller can set each gas. Every change of these
 * values or of the toggles recomputes whether Start and Stop are enabled. Start saves, offers to
 * reset learned flow, then starts both PID controllers; Stop stops them and zeroes the flow.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using EnvironmentControl.Models.Settings;
using EnvironmentControl.Services.EnvironmentController;
using EnvironmentControl.Services.EnvironmentController.Models;
using EnvironmentControl.Services.PIDController;
using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;
using SoftwareCommon.Utilities;

namespace EnvironmentControl.UI
{
    public class GasSettingsViewModel : BaseEditionViewModel<GasSettings>
    {
        #region Attributes

        private readonly AppServices _services;
        private readonly EnvironmentController _environmentController;
        /// <summary>
        /// Holds the CO2 controller then the O2 controller; every loop below treats both alike.
        /// </summary>
        private readonly ReadOnlyCollection<PIDController> _pidControllers;

        #endregion

        #region Constructor and initialization

        /// <summary>
        /// Default constructor.
        /// </summary>
        public GasSettingsViewModel(EnvironmentController environmentController, PIDController co2PIDController, PIDController o2PIDController, AppServices services)
            : base(environmentController.GasSettings)
        {
            _services = services;
            _environmentController = environmentController;
            _pidControllers = new List<PIDController> { co2PIDController, o2PIDController }.AsReadOnly();

            StartCommand = new ViewModelCommand(Start);
            StopCommand = new ViewModelCommand(Stop);
            // Each set point is registered with its validator and StartCommand; the control
            // toggles name their set point, whose validator result depends on the toggle.
            RegisterProperty(nameof(SetCO2Edit), ValidateSetCO2Edit, StartCommand);
            RegisterProperty(nameof(SetO2Edit), ValidateSetO2Edit, StartCommand);
            RegisterProperty(nameof(ControlCO2Edit), null, nameof(SetCO2Edit));
            RegisterProperty(nameof(ControlO2Edit), null, nameof(SetO2Edit));
        }

        #endregion

        #region Properties

        private string _setCO2Edit;
        /// <summary>
        /// The set point set by the user for CO2 in percent.
        /// </summary>
        public string SetCO2Edit
        {
            get => _setCO2Edit;
            set
            {
                // Equal values return early, so SetEditionProperty is not called.
                if (_setCO2Edit == value)
                {
                    return;
                }

                SetEditionProperty(nameof(SetCO2Edit), ref _setCO2Edit, value);
            }
        }

        private string _setO2Edit;
        /// <summary>
        /// The set point set by the user for O2 in percent.
        /// </summary>
        public string SetO2Edit
        {
            get => _setO2Edit;
            set
            {
                if (_setO2Edit == value)
                {
                    return;
                }

                SetEditionProperty(nameof(SetO2Edit), ref _setO2Edit, value);
            }
        }

        private bool _controlCO2Edit;
        /// <summary>
        /// Indicates if CO2 should be controlled to set point.
        /// </summary>
        public bool ControlCO2Edit
        {
            get => _controlCO2Edit;
            set
            {
                if (_controlCO2Edit == value)
                {
                    return;
                }

                SetEditionProperty(nameof(ControlCO2Edit), ref _controlCO2Edit, value);
                // A toggle change can flip whether Start is enabled, so commands are recomputed.
                ValidateCommands();
            }
        }

        private bool _controlO2Edit;
        /// <summary>
        /// Indicates if O2 should be controlled to set point.
        /// </summary>
        public bool ControlO2Edit
        {
            get => _controlO2Edit;
            set
            {
                if (_controlO2Edit == value)
                {
                    return;
                }

                SetEditionProperty(nameof(ControlO2Edit), ref _controlO2Edit, value);
                ValidateCommands();
            }
        }

        private bool _isPIDRunning;
        /// <summary>
        /// Indicates if at least one of the <see cref="PIDController"/> services is running.
        /// </summary>
        public bool IsPIDRunning
        {
            get => _isPIDRunning;
            set
            {
                if (_isPIDRunning == value)
                {
                    return;
                }

                // Uses SetProperty rather than SetEditionProperty because this is polled status,
                // not user-edited data.
                SetProperty(nameof(IsPIDRunning), ref _isPIDRunning, value);
                ValidateCommands();
            }
        }

        private bool _canSetCO2;
        /// <summary>
        /// Private: read only by ValidateCommands and fed from the controller in Update.
        /// </summary>
        private bool CanSetCO2
        {
            get => _canSetCO2;
            set
            {
                if (_canSetCO2 == value)
                {
                    return;
                }

                SetProperty(nameof(CanSetCO2), ref _canSetCO2, value);
                ValidateCommands();
            }
        }

        private bool _canSetO2;
        private bool CanSetO2
        {
            get => _canSetO2;
            set
            {
                if (_canSetO2 == value)
                {
                    return;
                }

                SetProperty(nameof(CanSetO2), ref _canSetO2, value);
                ValidateCommands();
            }
        }

        /// <summary>
        /// The startCommand for the PIDController and the environment control flow setting.
        /// </summary>
        public ViewModelCommand StartCommand { get; }

        /// <summary>
        /// The stop command for the PIDController and the environment control flow setting.
        /// </summary>
        public ViewModelCommand StopCommand { get; }

        #endregion

        #region Methods

        /// <summary>
        /// Updates the UI values.
        /// </summary>
        public override void Update()
        {
            base.Update();

            // True when either controller reports Running; for example CO2 running and O2 stopped
            // gives true.
            bool isRunning = false;
            foreach (var pidController in _pidControllers)
            {
                if (pidController.Running)
                {
                    isRunning = true;
                }
            }
            IsPIDRunning = isRunning;

            CanSetCO2 = _environmentController.CanSetCO2;
            // The O2 capability comes from the controller's CanSetN2 value.
            CanSetO2 = _environmentController.CanSetN2;
        }

        /// <summary>
        /// Save the new values to the model.
        /// </summary>
        protected override void SaveToModel()
        {
            base.SaveToModel();

            // Safe to parse, validated before
            Model.SetCO2 = Number.ParseDouble(SetCO2Edit);
            Model.SetO2 = Number.ParseDouble(SetO2Edit);
            Model.ControlCO2 = ControlCO2Edit;
            Model.ControlO2 = ControlO2Edit;
        }

        /// <summary>
        /// Load the edited values from the model to edition.
        /// </summary>
        protected override void LoadModelToEdition()
        {
            base.LoadModelToEdition();

            // Formats with one decimal; a model value of 5 becomes "5.0" under the en-US culture
            // set at startup.
            SetCO2Edit = $"{Model.SetCO2:F1}";
            SetO2Edit = $"{Model.SetO2:F1}";
            ControlCO2Edit = Model.ControlCO2;
            ControlO2Edit = Model.ControlO2;
        }

        private void Start()
        {
            // Saving first puts the edited set points and toggles into the model before the
            // controllers start.
            Save();

            string flowMessage = null;
            foreach (var pidController in _pidControllers)
            {
                var message = pidController.CheckLearnedFlow();
                if (message != null)
                {
                    // Only the last non-null message is kept: if both controllers report, the O2
                    // message is the one shown.
                    flowMessage = message;
                }
            }

            if (flowMessage != null &&
                _services.PromptService.AskYesNoQuestion(flowMessage +
                                                         "\nDo you want to reset the learned flow for current concentrations?"))
            {
                // A yes resets the current learned flow on both controllers, even if only one
                // reported.
                foreach (var pidController in _pidControllers)
                {
                    pidController.ResetCurrentLearnedFlow();
                }
            }

            // start PID controllers
            foreach (var pidController in _pidControllers)
            {
                // Both controllers are started whatever the toggles say.
                pidController.Start();
            }
        }

        private void Stop()
        {
            // stop PID controllers
            foreach (var pidController in _pidControllers)
            {
                // Controllers stop before StopFlow, so none is running when the flows are zeroed.
                pidController.Stop();
            }

            // set 0 flow at environment control
            _environmentController.StopFlow();
        }

        private void ValidateCommands()
        {
            // Running state decides between Start and Stop; each SetEnable call passes a key
            // naming its condition.
            StartCommand.SetEnable(!IsPIDRunning, nameof(IsPIDRunning));
            StopCommand.SetEnable(IsPIDRunning, nameof(IsPIDRunning));

            // start can't be enabled if control of both gases are disabled or
            // the application were not capable of setting both gases.
            bool enableStart = ControlO2Edit && CanSetO2;
            // Start needs at least one gas both toggled on and settable: with ControlCO2Edit and
            // CanSetCO2 true but CanSetO2 false, enableStart is true.
            enableStart |= ControlCO2Edit && CanSetCO2;

            // Passed under a key built from both capability names, separate from the key used
            // above.
            StartCommand.SetEnable(enableStart, $"{nameof(CanSetCO2)}{nameof(CanSetO2)}");
        }

        private string ValidateSetCO2Edit()
        {
            // An uncontrolled gas needs no valid set point, so it never blocks Start.
            if (!ControlCO2Edit)
            {
                return null;
            }

            // Returns the validator's error message, or null when the text passes; O2 below is
            // checked with different limits.
            return Number.Validate(SetCO2Edit, "%", 1, 4, 10, false);
        }

        private string ValidateSetO2Edit()
        {
            if (!ControlO2Edit)
            {
                return null;
            }

            return Number.Validate(SetO2Edit, "%", 1, 5, 15, false);
        }

        #endregion
    }
}
