/*
 * Wraps a time-lapse controller service and its view model behind the application's component
 * lifecycle. Initialize creates the controller, and LoadDependencies hands it the other components
 * and only then builds the view model, so GetUI and UpdateUI need a successful LoadDependencies
 * first. Each lifecycle step runs the base implementation first and stops at the first non-null
 * string, which is returned as the failure message. Pending-change checks, saving and freezing of
 * user settings, and command execution are all passed through to the same controller instance.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using MicroscopeCommon.Models.Commands.Executors;
using MicroscopeCommon.Models.Settings;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Components;
using MicroscopeCommon.UI.ComponentUIBundle;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.UI.Core;
using TimeLapseController.Services.TimeLapseController;
using TimeLapseController.UI;

namespace TimeLapseController;

public class TimeLapseControllerComponent : BaseComponent, IUserSettingsOwner, ICommandExecutorOwner
{
    #region Properties

    /// <summary>
    /// Assigned only at the end of a successful LoadDependencies; GetUI and UpdateUI dereference it
    /// without a check.
    /// </summary>
    private TimeLapseControllerViewModel _viewModel = default!;

    #endregion

    #region BaseComponent

    public TimeLapseController.Services.TimeLapseController.TimeLapseController TimeLapseController { get; private set; } 
        = default!;

    public override string Initialize(string name, string label, MicroscopeAppServices services)
    {
        var message = base.Initialize(name, label, services);
        if (message != null)
            return message;

        TimeLapseController = new TimeLapseController.Services.TimeLapseController.TimeLapseController();
        // The controller is created only after the base initialization succeeds, so on an early
        // failure the property keeps its default.
        message = TimeLapseController.Initialize(name, services);
        if (message != null)
            return message;

        return null;
    }

    public override string? LoadDependencies(ReadOnlyCollection<IComponent> components)
    {
        var message = base.LoadDependencies(components);
        if (message != null)
            return message;

        message = TimeLapseController.LoadDependencies(components.ToImmutableList());
        if (message != null)
            return message;

        // Built last because it takes the controller after the controller has loaded its own
        // dependencies; if that load fails, the view model is never created.
        _viewModel = new TimeLapseControllerViewModel(TimeLapseController, components.ToImmutableList(), Services);

        return null;
    }

    public override void Dispose()
    {
        base.Dispose();
        TimeLapseController.Dispose();
    }

    public override ComponentUIBundle GetUI()
    {
        // Adds one panel, placed in the time-lapse controller section, to the base bundle and
        // passes null for the other two arguments of Add.
        return base.GetUI().Add(null, new List<PanelInfo>
        {
            new PanelInfo(new TimeLapseControllerPanel(_viewModel), PanelLocation.TimeLapseControllerSection)
        }.AsReadOnly(), null);
    }

    public override void UpdateUI()
    {
        base.UpdateUI();
        _viewModel.Update();
    }

    #endregion // BaseComponent
    #region UserSettingsOwner

    /// <summary>
    /// The controller instance itself is exposed as the command executor.
    /// </summary>
    public ICommandExecutor CommandExecutor => TimeLapseController;
    public bool HasPendingChanges => TimeLapseController.HasPendingChanges;

    public string SaveUserSettings(string directory) => TimeLapseController.SaveUserSettings(directory);
    public void FreezeUserSettings() => TimeLapseController.FreezeUserSettings();
    public void UnfreezeUserSettings() => TimeLapseController.UnfreezeUserSettings();

    #endregion // UserSettingsOwner
}
