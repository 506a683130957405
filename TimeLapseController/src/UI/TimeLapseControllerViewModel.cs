/*
 * Connects the time-lapse controller to its panel through two settings editors, commands that call
 * its run methods, and properties refreshed by Update. Update first updates both editors. It then
 * compares the controller's State and Command with the values seen on the previous call and pushes
 * changes only when they differ, enabling the run commands while the controller is Ready and Stop
 * otherwise. The start commands go through StartRun, which saves both editors and refuses to start
 * while either stays dirty; Stop runs on a worker task and Continue reports any error it gets
 * back.
 */
using System.Collections.Immutable;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Components;
using SoftwareCommon.UI.Core;
using TimeLapseController.Services.TimeLapseController.Models;

namespace TimeLapseController.UI;

/// <summary>
/// Backs the time-lapse panel: the acquisition and photomanipulation settings editors, the state of the
/// controller and the commands that start and stop its runs. Update is polled by the UI timer.
/// </summary>
public class TimeLapseControllerViewModel : BaseViewModel
{
    private readonly Services.TimeLapseController.TimeLapseController _timeLapseController;
    private readonly MicroscopeAppServices _services;
    private TimeLapseControllerState? _state;
    private TimeLapseControllerCommand? _command;
    private string _statusText = string.Empty;
    private string? _errorText;
    private string _experimentDirectory = string.Empty;
    private bool _isPaused;

    public TimeLapseControllerViewModel(Services.TimeLapseController.TimeLapseController timeLapseController,
        IImmutableList<IComponent> components, MicroscopeAppServices services)
    {
        _timeLapseController = timeLapseController;
        _services = services;

        AcquisitionSettings = new AcquisitionSettingsViewModel(timeLapseController.AcquisitionSettings, components,
            timeLapseController, services);
        Photomanipulation = new PhotomanipulationSettingsViewModel(timeLapseController.AcquisitionSettings.Photomanipulation,
            timeLapseController, services);

        // Each start method returns an error message or null; StartRun shows a message in a
        // prompt.
        StartCommand = new ViewModelCommand(() => StartRun(_timeLapseController.Start));
        PreviewCommand = new ViewModelCommand(() => StartRun(_timeLapseController.StartPreview));
        PreviewPhotomanipulationCommand = new ViewModelCommand(() => StartRun(_timeLapseController.StartPreviewPhotomanipulation));
        LiveCommand = new ViewModelCommand(() => StartRun(_timeLapseController.StartLive));
        // A snap's error shows in the state, as the snap runs outside the UI thread.
        SnapCommand = new ViewModelCommand(() => StartRun(() =>
        {
            // The lambda returns null at once, so StartRun never shows a prompt for a snap, and
            // the task is not awaited.
            Task.Run(() => _timeLapseController.SnapAndWait(null, null, null, null, null, null, null, false));
            return null;
        }));
        // Stop runs on a thread-pool task and bypasses StartRun, so it neither saves settings nor
        // shows an error.
        StopCommand = new ViewModelCommand(() => Task.Run(_timeLapseController.Stop));
        ContinueCommand = new ViewModelCommand(() =>
        {
            // Continue also bypasses StartRun: it saves no settings and is enabled by Update only
            // while the state is paused.
            var error = _timeLapseController.ContinueFromPauseAfterPositionAcquired();
            if (error != null)
                _services.PromptService.ShowError(error);
        });
    }

    public AcquisitionSettingsViewModel AcquisitionSettings { get; }

    public PhotomanipulationSettingsViewModel Photomanipulation { get; }

    public ViewModelCommand StartCommand { get; }
    public ViewModelCommand StopCommand { get; }
    public ViewModelCommand SnapCommand { get; }
    public ViewModelCommand LiveCommand { get; }
    public ViewModelCommand PreviewCommand { get; }
    public ViewModelCommand PreviewPhotomanipulationCommand { get; }
    public ViewModelCommand ContinueCommand { get; }

    /// <summary>
    /// Pause after each position (the remote PauseAfterPosition commands set the same flag).
    /// </summary>
    public bool PauseAfterPosition
    {
        get => _timeLapseController.PauseAfterPosition;
        set
        {
            // Writes straight to the controller; Update raises this change again whenever the
            // state changes, so the binding rereads a flag that may have been set elsewhere.
            _timeLapseController.PauseAfterPosition = value;
            OnPropertyChanged(nameof(PauseAfterPosition));
        }
    }

    /// <summary>
    /// What the controller does, e.g. "Acquiring time point 2 at position P1".
    /// </summary>
    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(nameof(StatusText), ref _statusText, value);
    }

    /// <summary>
    /// The error the last run ended with, or null.
    /// </summary>
    public string? ErrorText
    {
        get => _errorText;
        private set => SetProperty(nameof(ErrorText), ref _errorText, value);
    }

    public string ExperimentDirectory
    {
        get => _experimentDirectory;
        private set => SetProperty(nameof(ExperimentDirectory), ref _experimentDirectory, value);
    }

    public bool IsPaused
    {
        get => _isPaused;
        private set => SetProperty(nameof(IsPaused), ref _isPaused, value);
    }

    public void Update()
    {
        AcquisitionSettings.Update();
        Photomanipulation.Update();

        var state = _timeLapseController.State;
        // On the first poll _state is null, so everything is pushed once; after that, a poll whose
        // state is unchanged raises nothing.
        if (state != _state)
        {
            _state = state;
            StatusText = GetStatusText(state);
            ErrorText = state.ErrorMessage;
            IsPaused = state.Status == TimeLapseControllerStatus.Paused;
            ContinueCommand.SetEnable(IsPaused);
            ExperimentDirectory = _timeLapseController.ExperimentDirectory;
            OnPropertyChanged(nameof(PauseAfterPosition));
        }

        var command = _timeLapseController.Command;
        if (command != _command)
        {
            _command = command;
            // Ready enables all five run commands and disables Stop; any other command value does
            // the opposite, so no second run can start from here while one is in progress.
            var isReady = command == TimeLapseControllerCommand.Ready;
            foreach (var runCommand in new[] { StartCommand, SnapCommand, LiveCommand, PreviewCommand, PreviewPhotomanipulationCommand })
                runCommand.SetEnable(isReady);
            StopCommand.SetEnable(!isReady);
        }
    }

    /// <summary>
    /// Saves the edited settings first; a run does not start from settings with errors.
    /// </summary>
    private void StartRun(Func<string?> start)
    {
        // Both editors are saved before either is checked, so a valid editor is saved even when
        // the other has errors. An editor still dirty after Save is treated as holding errors.
        if (AcquisitionSettings.IsDirty)
            AcquisitionSettings.Save();
        if (Photomanipulation.IsDirty)
            Photomanipulation.Save();
        if (AcquisitionSettings.IsDirty || Photomanipulation.IsDirty)
        {
            _services.PromptService.ShowError("Please correct the errors in your settings before starting.");
            return;
        }

        var error = start();
        if (error != null)
            _services.PromptService.ShowError(error);
    }

    private static string GetStatusText(TimeLapseControllerState state)
    {
        // Example: Waiting, time point 3, remaining 12.34 s gives "Waiting after time point 3,
        // next in 12.3 s"; the Waiting text leaves out the position.
        var timePoint = state.TimePoint == null ? string.Empty : $" time point {state.TimePoint}";
        var position = state.Position == null ? string.Empty : $" at position {state.Position}";
        // Ready and any other unlisted status fall to the last arm; a TimePointDuration of 8.04
        // gives "Ready, last time point took 8.0 s".
        return state.Status switch
        {
            TimeLapseControllerStatus.Acquiring => $"Acquiring{timePoint}{position}",
            TimeLapseControllerStatus.Photomanipulation => $"Photomanipulation{timePoint}{position}",
            TimeLapseControllerStatus.Waiting => $"Waiting after{timePoint}, next in {state.RemainingTime:0.0} s",
            TimeLapseControllerStatus.Paused => $"Paused after{timePoint}{position}",
            TimeLapseControllerStatus.Error => "Error",
            _ => state.TimePointDuration == null ? "Ready" : $"Ready, last time point took {state.TimePointDuration:0.0} s"
        };
    }
}
