using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using AcquisitionController;
using Camera;
using Camera.Models;
using FilterWheel;
using FilterWheel.Services.Devices;
using ImageIO.Models;
using MicroscopeCommon.Models;
using MicroscopeCommon.Models.Commands;
using MicroscopeCommon.Models.Commands.Executors;
using MicroscopeCommon.Models.Settings;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Components;
using MicroscopeCommon.Services.Devices;
using MicroscopeCommon.Services.SettingsManager;
using NLog;
using Photomanipulation;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Services.SettingsConverter;
using StageXYZ;
using StageXYZ.Models.Settings;
using StageXYZ.Utilities;
using TimeLapseController.Models.Settings;
using TimeLapseController.Services.SettingsConverters;
using TimeLapseController.Services.TimeLapseController.Models;
using TimeLapseController.Services.TimeLapseController.Models.Commands;
using TimeLapseController.Services.TimeLapseController.Utilities;
using TimeLapseController.Utilities;

namespace TimeLapseController.Services.TimeLapseController;

/// <summary>
/// The time-lapse engine: runs the classic time-lapse, snap, live and previews on the other
/// components' devices on its own worker thread, pauses after positions on request, keeps the
/// acquisition settings (pending and, while a run reads them, a frozen active copy) and executes
/// the remote time-lapse commands.
/// </summary>
public class TimeLapseController : ModifiableObject, ICommandExecutor, IUserSettingsOwner, IDisposable
{
    #region Constants

    private const string AcquisitionSettingsName = "AcquisitionSettings";

    /// <summary>
    /// Number of settings profiles the acquisition settings hold ("Settings 1" to "Settings 4").
    /// </summary>
    private const int SettingsProfileCount = 4;

    /// <summary>
    /// How long a triggered exposure may take to deliver its image when VerifyCameraImageReceived is set.
    /// </summary>
    private const int ImageReceivedTimeoutMs = 5000;

    #endregion

    #region Fields

    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    private static readonly ReadOnlyCollection<Type> Commands = new List<Type>
    {
        typeof(StartCommand),
        typeof(StopCommand),
        typeof(SnapCommand),
        typeof(PauseAfterPositionCommand),
        typeof(NoPauseAfterPositionCommand),
        typeof(PauseAfterPositionAcquiredCommand),
        typeof(NoPauseAfterPositionAcquiredCommand),
        typeof(ContinueFromPauseCommand),
        typeof(WaitForPauseCommand),
        typeof(GetAcquisitionSettingsCommand),
        typeof(SetAcquisitionSettingsCommand),
        typeof(GetSettingsProfileNamesCommand),
        typeof(GetSettingsProfileCommand),
        typeof(SetSettingsProfileCommand),
        typeof(GetChannelSettingsNamesCommand),
        typeof(GetChannelSettingsCommand),
        typeof(SetChannelSettingsCommand),
        typeof(GetPhotomanipulationSettingsCommand),
        typeof(SetPhotomanipulationSettingsCommand),
        typeof(GetExperimentDirectoryCommand),
    }.AsReadOnly();

    private string _name = string.Empty;
    private MicroscopeAppServices _services = default!;
    private TimeLapseControllerComponentSettings _settings = default!;
    private AcquisitionUserSettings? _loadedAcquisitionSettings;
    private IImmutableList<IComponent> _components = ImmutableList<IComponent>.Empty;
    private IImmutableList<ISettableDevice> _settableDevices = ImmutableList<ISettableDevice>.Empty;
    private IImmutableList<FilterWheelDevice> _emissionFilterWheelDevices = ImmutableList<FilterWheelDevice>.Empty;

    private AcquisitionUserSettings _acquisitionSettings = default!;
    private AcquisitionUserSettings _activeAcquisitionSettings = default!;
    private string _experimentDirectory = string.Empty;
    private TimeLapseControllerState _state = TimeLapseControllerState.Ready();
    private TimeLapseControllerCommand _command = TimeLapseControllerCommand.Ready;

    /// <summary>
    /// Guards starting and stopping runs.
    /// </summary>
    private readonly object _runLock = new();
    private Thread? _worker;
    private CancellationTokenSource _cancellation = new();

    /// <summary>
    /// Guards the pause state below; waiters are woken with Monitor.PulseAll.
    /// </summary>
    private readonly object _pauseLock = new();
    private volatile bool _pauseAfterPosition;
    private bool _isRunning;
    private bool _isPaused;
    private bool _continueRequested;
    private string? _pausedPosition;
    private int _pausedTimePoint;
    private bool _pausedInTimePoint;

    #endregion

    #region Properties

    /// <summary>
    /// The acquisition settings that the UI and the commands edit.
    /// </summary>
    public AcquisitionUserSettings AcquisitionSettings
    {
        get => GetProperty(ref _acquisitionSettings);
        private set => SetProperty(ref _acquisitionSettings, value);
    }

    /// <summary>
    /// The settings a run reads: a frozen copy of AcquisitionSettings while frozen, else the same object.
    /// </summary>
    public AcquisitionUserSettings ActiveAcquisitionSettings
    {
        get => GetProperty(ref _activeAcquisitionSettings);
        private set => SetProperty(ref _activeAcquisitionSettings, value);
    }

    /// <summary>
    /// The profile and channel selected in the UI; Snap, Live and Preview use them.
    /// </summary>
    public SelectionContext SelectionContext { get; } = new();

    /// <summary>
    /// Full path of the current or last experiment; empty until the first run that saves.
    /// </summary>
    public string ExperimentDirectory
    {
        get => GetProperty(ref _experimentDirectory);
        private set => SetProperty(ref _experimentDirectory, value);
    }

    public TimeLapseControllerState State
    {
        get => GetProperty(ref _state);
        private set => SetProperty(ref _state, value);
    }

    /// <summary>
    /// What the controller is doing: nothing, a classic time-lapse, or another run.
    /// </summary>
    public TimeLapseControllerCommand Command
    {
        get => GetProperty(ref _command);
        private set => SetProperty(ref _command, value);
    }

    /// <summary>
    /// When set, a run pauses after each position until ContinueFromPauseAfterPositionAcquired or Stop.
    /// </summary>
    public bool PauseAfterPosition
    {
        get => _pauseAfterPosition;
        set => _pauseAfterPosition = value;
    }

    /// <summary>
    /// The same flag as PauseAfterPosition under the name of the other command pair.
    /// </summary>
    public bool PauseAfterPositionAcquired
    {
        get => PauseAfterPosition;
        set => PauseAfterPosition = value;
    }

    public StageXYZComponent StageXYZComponent { get; private set; } = default!;
    public CameraComponent CameraComponent { get; private set; } = default!;
    public AcquisitionControllerComponent AcquisitionControllerComponent { get; private set; } = default!;
    public PhotomanipulationComponent? PhotomanipulationComponent { get; private set; }
    public FilterWheelDevice? IlluminationFilterWheelDevice { get; private set; }

    public bool HasPendingChanges => AcquisitionSettings.ModifiedVersion != ActiveAcquisitionSettings.ModifiedVersion;

    public ReadOnlyCollection<Type> CommandsType => Commands;

    #endregion

    #region Initialization

    /// <summary>
    /// Loads the component settings and the user's acquisition settings ("&lt;name&gt;_AcquisitionSettings.json",
    /// converted to the current version; an absent file leaves the defaults).
    /// </summary>
    public string? Initialize(string name, MicroscopeAppServices services)
    {
        _name = name;
        _services = services;

        var error = services.SettingsManager.LoadComponentSettings(name, out TimeLapseControllerComponentSettings settings);
        if (error != null)
            return $"Settings are not valid. {error}";
        _settings = settings;

        if (services.SettingsManager is not FileMicroscopeSettingsManager settingsManager)
            return "Acquisition settings can be loaded only from settings files.";
        var settingsFile = Path.Combine(settingsManager.UserDirectory, $"{name}_{AcquisitionSettingsName}.json");
        var conversionManager = new UserSettingsConversionManager(
            new List<IUserSettingsConverter> { new AcquisitionSettingsConverterV3_0_0() }.AsReadOnly());
        error = services.SettingsManager.LoadUserSettings(settingsFile, out _loadedAcquisitionSettings, conversionManager, true);
        if (error != null)
            return $"Acquisition settings are not valid. {error}";

        return null;
    }

    /// <summary>
    /// Finds the components named in the settings and builds the acquisition settings: the profiles and
    /// channels with one device entry per settable device of their level, filled from the loaded file.
    /// </summary>
    public string? LoadDependencies(IImmutableList<IComponent> components)
    {
        _components = components;

        if (components.FirstOrDefault(c => c.Name == _settings.StageXYZName) is not StageXYZComponent stage)
            return $"Stage '{_settings.StageXYZName}' does not exist.";
        if (components.FirstOrDefault(c => c.Name == _settings.CameraName) is not CameraComponent camera)
            return $"Camera '{_settings.CameraName}' does not exist.";
        if (components.FirstOrDefault(c => c.Name == _settings.AcquisitionControllerName) is not AcquisitionControllerComponent acquisitionController)
            return $"Acquisition controller '{_settings.AcquisitionControllerName}' does not exist.";
        StageXYZComponent = stage;
        CameraComponent = camera;
        AcquisitionControllerComponent = acquisitionController;

        if (_settings.PhotomanName != null)
        {
            PhotomanipulationComponent = components.FirstOrDefault(c => c.Name == _settings.PhotomanName) as PhotomanipulationComponent;
            if (PhotomanipulationComponent == null)
                return $"Photomanipulation '{_settings.PhotomanName}' does not exist.";
        }

        if (_settings.IlluminationFilterWheelName != null)
        {
            IlluminationFilterWheelDevice = (components.FirstOrDefault(c => c.Name == _settings.IlluminationFilterWheelName) as FilterWheelComponent)?.Device;
            if (IlluminationFilterWheelDevice == null)
                return $"Illumination filter wheel '{_settings.IlluminationFilterWheelName}' does not exist.";
        }

        var emissionFilterWheels = ImmutableList.CreateBuilder<FilterWheelDevice>();
        foreach (var wheelName in _settings.EmissionFilterWheelsName ?? ImmutableList<string>.Empty)
        {
            var wheel = (components.FirstOrDefault(c => c.Name == wheelName) as FilterWheelComponent)?.Device;
            if (wheel == null)
                return $"Emission filter wheel '{wheelName}' does not exist.";
            emissionFilterWheels.Add(wheel);
        }
        _emissionFilterWheelDevices = emissionFilterWheels.ToImmutable();

        var settableDevices = ImmutableList.CreateBuilder<ISettableDevice>();
        foreach (var deviceName in _settings.SettableDevices ?? ImmutableList<string>.Empty)
        {
            if ((components.FirstOrDefault(c => c.Name == deviceName) as IDeviceComponent)?.Device is not ISettableDevice device)
                return $"Settable device '{deviceName}' does not exist.";
            settableDevices.Add(device);
        }
        _settableDevices = settableDevices.ToImmutable();

        var channelCount = CameraComponent.Device.DeviceSettings.Channels;
        var profiles = Enumerable.Range(1, SettingsProfileCount)
            .Select(i => new SettingsProfile(i, GetDeviceInfo(SetMode.BeforeSettings),
                Enumerable.Range(1, channelCount)
                    .Select(j => new ChannelSettings(j, GetDeviceInfo(SetMode.BeforeStack)))
                    .ToImmutableList()))
            .ToImmutableList();
        var acquisitionSettings = new AcquisitionUserSettings(GetDeviceInfo(SetMode.BeforePosition), profiles);
        if (_loadedAcquisitionSettings != null)
        {
            acquisitionSettings.CopyFrom(_loadedAcquisitionSettings);
            acquisitionSettings.CopyChannelPresetsFrom(_loadedAcquisitionSettings);
        }
        acquisitionSettings.SetOwner(this);

        AcquisitionSettings = acquisitionSettings;
        ActiveAcquisitionSettings = acquisitionSettings;
        return null;
    }

    /// <summary>
    /// Stops any run and waits for it.
    /// </summary>
    public void Dispose()
    {
        Stop();
    }

    #endregion

    #region User settings

    public string SaveUserSettings(string directory)
    {
        return _services.SettingsManager.SaveSettings(directory, _name, AcquisitionSettingsName, ActiveAcquisitionSettings);
    }

    /// <summary>
    /// A run reads a copy; the channel presets, which the copy leaves out, are kept so that saving the copy keeps them.
    /// </summary>
    public void FreezeUserSettings()
    {
        lock (ObjectLock)
        {
            var activeSettings = (AcquisitionUserSettings)AcquisitionSettings.Clone();
            activeSettings.CopyChannelPresetsFrom(AcquisitionSettings);
            ActiveAcquisitionSettings = activeSettings;
        }
    }

    public void UnfreezeUserSettings()
    {
        lock (ObjectLock)
            ActiveAcquisitionSettings = AcquisitionSettings;
    }

    /// <summary>
    /// Saves the user settings of this controller and of every other component that has some into the
    /// directory; returns the first error.
    /// </summary>
    public string? SaveAllSettings(string directory)
    {
        var error = SaveUserSettings(directory);
        foreach (var owner in GetOtherUserSettingsOwners())
        {
            if (error != null)
                break;
            error = owner.SaveUserSettings(directory);
        }

        return error;
    }

    #endregion

    #region Runs

    /// <summary>
    /// Starts the classic time-lapse in the background; returns an error if it cannot start.
    /// </summary>
    public string? Start()
    {
        return StartRun(CreateContext(TimeLapseContext.TimeLapseType.Classic), out _);
    }

    /// <summary>
    /// Starts repeated snaps of the selected channel until Stop.
    /// </summary>
    public string? StartLive()
    {
        return StartRun(CreateContext(TimeLapseContext.TimeLapseType.Live), out _);
    }

    /// <summary>
    /// Starts one pass of the selected settings profile over its positions.
    /// </summary>
    public string? StartPreview()
    {
        return StartRun(CreateContext(TimeLapseContext.TimeLapseType.Preview), out _);
    }

    /// <summary>
    /// Starts one photomanipulation at the stage's current position.
    /// </summary>
    public string? StartPreviewPhotomanipulation()
    {
        return StartRun(CreateContext(TimeLapseContext.TimeLapseType.PreviewPhotomanipulation), out _);
    }

    /// <summary>
    /// Snaps one image set of the selected profile and channel at the current stage position, with the given
    /// overrides, and returns when it is acquired; returns the error, or null.
    /// </summary>
    public string? SnapAndWait(bool? illumination1, bool? illumination2, int? exposureTime, int? scanRange,
        bool? scanFullFOV, ViewOptions? views, IImmutableDictionary<string, string>? settableDeviceSettings, bool fast)
    {
        var context = new TimeLapseContext(TimeLapseContext.TimeLapseType.Snap, illumination1, illumination2,
            exposureTime, scanRange, scanFullFOV, views, settableDeviceSettings, fast);
        var error = StartRun(context, out var worker);
        if (error != null)
            return error;

        worker!.Join();
        return State.ErrorMessage;
    }

    /// <summary>
    /// Ends the current run (a pause is released) and waits until it has ended.
    /// </summary>
    public void Stop()
    {
        Thread? worker;
        lock (_runLock)
        {
            worker = _worker;
            _cancellation.Cancel();
        }

        lock (_pauseLock)
            Monitor.PulseAll(_pauseLock);

        if (worker != null && worker != Thread.CurrentThread)
            worker.Join();
    }

    /// <summary>
    /// Releases a run paused after a position; returns why it cannot, or null.
    /// </summary>
    public string? ContinueFromPauseAfterPositionAcquired()
    {
        lock (_pauseLock)
        {
            if (!_isRunning)
                return "Time-lapse is not running.";
            if (!_isPaused)
                return "Time-lapse is not paused.";

            _isPaused = false;
            _continueRequested = true;
            Monitor.PulseAll(_pauseLock);
        }

        return null;
    }

    /// <summary>
    /// Waits until the run pauses after a position (timeout in ms, -1 for ever) and reports where; gives
    /// (false, null, 0) on timeout, cancellation or when no run is going on.
    /// </summary>
    public (bool Paused, string? Position, int TimePoint) WaitForPauseAfterPosition(int timeout, CancellationToken ct)
    {
        var stopwatch = Stopwatch.StartNew();
        lock (_pauseLock)
        {
            while (!_isPaused && _isRunning && !ct.IsCancellationRequested)
            {
                var remaining = timeout < 0 ? 200 : timeout - (int)stopwatch.ElapsedMilliseconds;
                if (remaining <= 0)
                    break;
                Monitor.Wait(_pauseLock, Math.Min(remaining, 200));
            }

            return _isPaused ? (true, _pausedPosition, _pausedTimePoint) : (false, null, 0);
        }
    }

    /// <summary>
    /// The named settable device followed by the devices of any component that are linked to it, or null
    /// for a name that is not among the settable devices.
    /// </summary>
    public IImmutableList<ISettableDevice>? GetSettableDevices(string name)
    {
        var device = _settableDevices.FirstOrDefault(d => d.Name == name);
        if (device == null)
            return null;

        return ImmutableList.Create(device).AddRange(_components.OfType<IDeviceComponent>()
            .Select(c => c.Device).OfType<ISettableDevice>().Where(d => d.SetLinkedDevice == name));
    }

    private TimeLapseContext CreateContext(TimeLapseContext.TimeLapseType type)
    {
        return new TimeLapseContext(type, null, null, null, null, null, null, null, false);
    }

    /// <summary>
    /// Checks the settings, freezes what the run reads, saves the settings beside the images and starts
    /// the worker thread.
    /// </summary>
    private string? StartRun(TimeLapseContext context, out Thread? worker)
    {
        worker = null;
        lock (_runLock)
        {
            if (_worker != null && _worker.IsAlive)
                return "Time-lapse controller is busy.";

            var isExperiment = context.Type is not (TimeLapseContext.TimeLapseType.Snap or TimeLapseContext.TimeLapseType.Live);
            context.SelectionContext = (SelectionContext)SelectionContext.Clone();
            var error = ValidateSettings(context, AcquisitionSettings);
            if (error != null)
                return error;

            // Snap and live read the pending settings, so that edits show at once; the other runs read a
            // frozen copy of every component's settings.
            if (isExperiment)
            {
                FreezeAll();
                FreezeProperties(context);
            }

            if (isExperiment && context.Type != TimeLapseContext.TimeLapseType.PreviewPhotomanipulation)
            {
                var directoryName = $"{DateTime.Now:yyyyMMdd_HHmmss}_{ActiveAcquisitionSettings.ExperimentName}";
                context.ExperimentDirectory = directoryName;
                ExperimentDirectory = Path.Combine(CameraComponent.Device.StoragePath ?? string.Empty, directoryName);
                error = SaveAllSettings(ExperimentDirectory);
                if (error != null)
                {
                    UnfreezeProperties(context);
                    UnfreezeAll();
                    return $"Could not save the settings of the experiment. {error}";
                }
            }

            _cancellation = new CancellationTokenSource();
            lock (_pauseLock)
            {
                _isRunning = true;
                _isPaused = false;
                _continueRequested = false;
            }

            Command = context.Type == TimeLapseContext.TimeLapseType.Classic
                ? TimeLapseControllerCommand.TimeLapse
                : TimeLapseControllerCommand.Busy;
            State = TimeLapseControllerState.Acquiring(context.VisibleTimePoint);
            var cancellationToken = _cancellation.Token;
            _worker = worker = new Thread(() => Run(context, isExperiment, cancellationToken))
            {
                IsBackground = true,
                Name = "TimeLapseController"
            };
            worker.Start();
        }

        return null;
    }

    private void Run(TimeLapseContext context, bool isExperiment, CancellationToken ct)
    {
        string? error = null;
        double? duration = null;
        try
        {
            switch (context.Type)
            {
                case TimeLapseContext.TimeLapseType.Classic:
                    error = RunClassic(context, ct, out duration);
                    break;
                case TimeLapseContext.TimeLapseType.Preview:
                    context.TimePoint = 1;
                    error = AcquireTimePoint(context, ActiveAcquisitionSettings, true, ct);
                    break;
                case TimeLapseContext.TimeLapseType.PreviewPhotomanipulation:
                    var position = StageXYZComponent.Device.CurrentPosition;
                    error = position == null
                        ? "The stage is not at a position."
                        : Photomanipulate(context, ActiveAcquisitionSettings, position);
                    break;
                default:
                    do
                    {
                        context.SelectionContext = (SelectionContext)SelectionContext.Clone();
                        error = Snap(context, (AcquisitionUserSettings)AcquisitionSettings.Clone(), ct);
                    } while (error == null && context.Type == TimeLapseContext.TimeLapseType.Live && !ct.IsCancellationRequested);
                    break;
            }
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Time-lapse run failed.");
            error = exception.Message;
        }
        finally
        {
            if (isExperiment)
            {
                UnfreezeProperties(context);
                UnfreezeAll();
            }

            State = error == null
                ? TimeLapseControllerState.Ready(context.VisibleTimePoint, duration)
                : TimeLapseControllerState.Error(error, context.VisibleTimePoint, duration);
            Command = TimeLapseControllerCommand.Ready;
            lock (_pauseLock)
            {
                _isRunning = false;
                _isPaused = false;
                Monitor.PulseAll(_pauseLock);
            }
        }
    }

    /// <summary>
    /// Acquires the time points on the timer: the first at once, each next one an interval (the current
    /// pending value) after the start of the previous one.
    /// </summary>
    private string? RunClassic(TimeLapseContext context, CancellationToken ct, out double? duration)
    {
        var settings = ActiveAcquisitionSettings;
        var timer = new TimeLapseTimer();
        duration = null;
        for (var timePoint = 1; timePoint <= settings.Repetitions && !ct.IsCancellationRequested; timePoint++)
        {
            timer.ReadyForNextTimePoint(AcquisitionSettings.TimeInterval);
            // The first time point has been waited for by ReadyForNextTimePoint itself.
            if (timePoint > 1)
            {
                // After a pause the timer forgets the time lost in it.
                var paused = _pausedInTimePoint;
                _pausedInTimePoint = false;
                while (!timer.WaitTimePoint(paused))
                {
                    paused = false;
                    State = TimeLapseControllerState.Waiting(timePoint - 1, timer.CurrentTimePointDuration, timer.RemainingTime);
                    timer.UpdateTimeInterval(AcquisitionSettings.TimeInterval);
                    if (ct.IsCancellationRequested)
                        return null;
                }
            }

            context.TimePoint = timePoint;
            context.LastTimePointDuration = timer.CurrentTimePointDuration;
            context.Delay = Math.Max(0, -timer.RemainingTime);
            var error = AcquireTimePoint(context, settings, false, ct);
            if (error != null)
                return error;
        }

        timer.Close();
        duration = timer.CurrentTimePointDuration;
        return null;
    }

    /// <summary>
    /// Acquires one time point, position by position: every enabled profile of the position (only the
    /// selected one for a preview), then its photomanipulation and the pause.
    /// </summary>
    private string? AcquireTimePoint(TimeLapseContext context, AcquisitionUserSettings settings, bool selectedProfileOnly, CancellationToken ct)
    {
        var profiles = settings.SettingsProfiles.Where(p => p.Enabled).ToList();
        if (selectedProfileOnly)
            profiles = [GetSelectedProfile(context, settings)];

        foreach (var position in StageXYZComponent.Device.GetActivePositions().Where(p => !p.SkipPosition))
        {
            var positionProfiles = profiles.Where(p => p.Positions == null || p.Positions.Contains(position.Name)).ToList();
            if (positionProfiles.Count == 0)
                continue;

            var positionDevicesSet = false;
            foreach (var profile in positionProfiles)
            {
                if (ct.IsCancellationRequested)
                    return null;

                var channels = profile.Channels
                    .Where(c => c.Enabled && NthTimePointUtils.IsTimePointActive(context.TimePoint, c.AcquireNthTimePoint))
                    .ToList();
                if (channels.Count == 0)
                    continue;

                State = TimeLapseControllerState.Acquiring(context.VisibleTimePoint, position.Name, context.LastTimePointDuration);
                var error = positionDevicesSet ? null : SetDevices(context, settings.DeviceSettings, position.Name);
                positionDevicesSet = true;
                error ??= SetDevices(context, profile.DeviceSettings, position.Name);
                error ??= AcquireStacks(context, settings, profile, channels, position, ct);
                if (error != null)
                    return error;
            }

            if (ct.IsCancellationRequested)
                return null;

            if (IsPhotomanipulated(context, settings, position.Name))
            {
                var error = Photomanipulate(context, settings, position.Name);
                if (error != null)
                    return error;
            }

            if (PauseAfterPosition)
                PauseAfter(context, position.Name, ct);
        }

        return null;
    }

    /// <summary>
    /// Acquires the stacks of one profile at one position: per tile one camera series, per group of channels
    /// that share their device settings the planes, and per plane the channels.
    /// </summary>
    private string? AcquireStacks(TimeLapseContext context, AcquisitionUserSettings settings, SettingsProfile profile,
        List<ChannelSettings> channels, PositionUserSettings position, CancellationToken ct)
    {
        var stage = StageXYZComponent.Device;
        ZStackUserSettings? zStack = null;
        if (profile.ZStack != null)
        {
            zStack = stage.GetActiveZStack(profile.ZStack);
            if (zStack == null)
                return $"Z-Stack settings '{profile.ZStack}' do not exist.";
        }

        var key = Tuple.Create(profile.Name, position.Name);
        if (!context.StartTimestamps.ContainsKey(key))
        {
            context.StartTimestamps[key] = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
            context.StartDateTimes[key] = DateTime.Now;
        }
        var timeDelta = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency - context.StartTimestamps[key];

        var tileGrid = CreateTileGrid(position);
        foreach (var tile in tileGrid.Tiles)
        {
            var offset = tileGrid.GetOffsetFromCenter(tile);
            double x = position.PositionX, y = position.PositionY, z = position.PositionZ;
            stage.ComputePositionWithOffset(ref x, ref y, ref z, offset.X, offset.Y, 0);

            var error = AcquireSeries(context, settings, profile, channels, position.Name, zStack,
                Tuple.Create(tile.X, tile.Y), Tuple.Create(tileGrid.TileCount.X, tileGrid.TileCount.Y),
                [offset.X, offset.Y, 0], Tuple.Create(x, y, z), timeDelta, ct);
            if (error != null)
                return error;
        }

        return null;
    }

    /// <summary>
    /// Snaps the selected channel (all enabled channels of the profile when none is selected) as one plane
    /// at the current stage position.
    /// </summary>
    private string? Snap(TimeLapseContext context, AcquisitionUserSettings settings, CancellationToken ct)
    {
        var profile = GetSelectedProfile(context, settings);
        var selectedChannel = context.SelectionContext!.SelectedChannel;
        var channels = selectedChannel >= 0 && selectedChannel < profile.Channels.Count
            ? new List<ChannelSettings> { profile.Channels[selectedChannel] }
            : profile.Channels.Where(c => c.Enabled).ToList();
        if (channels.Count == 0)
            return $"Settings profile '{profile.Name}' has no enabled channel.";

        var stage = StageXYZComponent.Device;
        var position = stage.CurrentPosition;
        State = TimeLapseControllerState.Acquiring(null, position);
        var error = SetDevices(context, settings.DeviceSettings, position);
        error ??= SetDevices(context, profile.DeviceSettings, position);
        error ??= AcquireSeries(context, settings, profile, channels, position ?? string.Empty, null,
            Tuple.Create(1, 1), Tuple.Create(1, 1), null,
            Tuple.Create(stage.CurrentPositionX ?? 0, stage.CurrentPositionY ?? 0, stage.CurrentPositionZ ?? 0), 0, ct);
        return error;
    }

    /// <summary>
    /// One camera series: the camera is started for all planes and channels, then each group of channels
    /// gets its devices set and, plane by plane (stage moved if there is a z-stack), one exposure per channel.
    /// </summary>
    private string? AcquireSeries(TimeLapseContext context, AcquisitionUserSettings settings, SettingsProfile profile,
        List<ChannelSettings> channels, string position, ZStackUserSettings? zStack, Tuple<int, int> tileId,
        Tuple<int, int> tileCount, List<double>? offset, Tuple<double, double, double> coordinates, double timeDelta,
        CancellationToken ct)
    {
        var camera = CameraComponent.Device;
        var acquisitionController = AcquisitionControllerComponent.Device;
        var stage = StageXYZComponent.Device;

        var views = context.OverrideViews ?? profile.Views;
        var view1 = views is ViewOptions.View1 or ViewOptions.View1And2;
        var view2 = views is ViewOptions.View2 or ViewOptions.View1And2;
        var planes = zStack?.Planes ?? 1;
        var groups = GroupChannels(profile, channels);

        var channelSequence = new List<ReadOnlyCollection<int>>();
        var cameraSequence = new List<ReadOnlyCollection<int>>();
        var index = 0;
        foreach (var group in groups)
        {
            channelSequence.Add(group.Select(_ => index++).ToList().AsReadOnly());
            cameraSequence.Add(group.Select(c => c.Camera).ToList().AsReadOnly());
        }

        var parameters = new AcquisitionParameters(planes, position, profile.Name, context.TimePoint, tileId, tileCount,
            channels.Select(c => c.Name).ToList().AsReadOnly(), channels.Select(c => c.Color).ToList().AsReadOnly(),
            channelSequence.AsReadOnly(), cameraSequence.AsReadOnly(), view1, view2, context.ExperimentDirectory,
            timeDelta, context.Type == TimeLapseContext.TimeLapseType.Classic ? settings.TimeInterval : null,
            coordinates, zStack?.Step);
        var mode = context.CanSave ? AcquisitionContext.AcquisitionMode.Experiment : AcquisitionContext.AcquisitionMode.Live;

        var error = camera.WaitReady().Error;
        error ??= camera.AcquireStart(parameters, new AcquisitionContext(mode, !context.HasAcquiredFirstImage), ct, context.CanSave).Error;
        if (error != null)
            return $"Camera could not start acquiring. {error}";

        var scanRange = context.OverrideScanFullFOV == true
            ? (int)Math.Round(camera.AOIHeight * camera.VoxelXYSize)
            : context.OverrideScanRange;
        foreach (var group in groups)
        {
            error = SetDevices(context, group[0].DeviceSettings, position);
            for (var plane = 1; plane <= planes && error == null; plane++)
            {
                if (zStack != null)
                    error = stage.Move(position, zStack.Name, plane, offset).Error;
                else if (plane == 1 && offset != null)
                    error = stage.Move(position, null, null, offset).Error;

                foreach (var channel in group)
                {
                    if (error != null || ct.IsCancellationRequested)
                        break;

                    var camera1 = view2 ? view1 : channel.Camera == 0;
                    var camera2 = view2 || channel.Camera == 1;
                    camera.Buffer.ImageArrived.Reset();
                    error = acquisitionController.Acquire(channel.Illumination, channel.Exposure, camera1, camera2,
                        context.OverrideIllumination1, context.OverrideIllumination2, context.OverrideExposureTime, scanRange).Error;
                    if (error == null && _settings.VerifyCameraImageReceived && !camera.Buffer.ImageArrived.Wait(ImageReceivedTimeoutMs, ct) && !ct.IsCancellationRequested)
                        error = "Camera did not receive an image.";
                }

                if (ct.IsCancellationRequested)
                    break;
            }

            if (error != null || ct.IsCancellationRequested)
                break;
        }

        var cameraError = camera.WaitReady().Error;
        context.HasAcquiredFirstImage = true;
        error ??= cameraError;
        return error == null ? null : $"Acquisition at position '{position}' failed. {error}";
    }

    /// <summary>
    /// Splits the channels into groups acquired together: a channel whose device settings differ from
    /// the previous acquired channel's starts a new group.
    /// </summary>
    private static List<List<ChannelSettings>> GroupChannels(SettingsProfile profile, List<ChannelSettings> channels)
    {
        var enabled = profile.Channels.Select(channels.Contains).ToList();
        var deviceSettings = profile.Channels.Select(c => c.DeviceSettings.Select(d => d.Settings ?? string.Empty).ToList()).ToList();
        var groups = new List<List<ChannelSettings>>();
        foreach (var channel in channels)
        {
            if (groups.Count == 0 || !ChannelSyncUtils.IsChannelAcquiredWithPrevious(profile.Channels.IndexOf(channel), enabled, deviceSettings))
                groups.Add([]);
            groups[^1].Add(channel);
        }

        return groups;
    }

    /// <summary>
    /// One tile without a scan range; else the tile count the stage shows for the range, with the tile centres
    /// spread evenly over it, numbered from 1 from the top left, row by row.
    /// </summary>
    private TileGrid CreateTileGrid(PositionUserSettings position)
    {
        var stage = StageXYZComponent.Device;
        var rangeX = position.RangeXY?[0] ?? 0.0;
        var rangeY = position.RangeXY?[1] ?? 0.0;
        var count = position.RangeXY == null
            ? Tuple.Create(1, 1)
            : TileUtils.GetTileCount(rangeX, rangeY, stage.CameraAOIWidth * stage.CameraVoxelXYSize,
                stage.CameraAOIHeight * stage.CameraVoxelXYSize, stage.ActiveMinTileOverlap);

        var tiles = ImmutableList.CreateBuilder<Vector2I>();
        var offsets = ImmutableDictionary.CreateBuilder<Vector2I, Vector2D>();
        for (var j = 1; j <= count.Item2; j++)
        {
            for (var i = 1; i <= count.Item1; i++)
            {
                tiles.Add((i, j));
                offsets[(i, j)] = (count.Item1 > 1 ? -rangeX / 2 + (i - 1) * rangeX / (count.Item1 - 1) : 0.0,
                                   count.Item2 > 1 ? -rangeY / 2 + (j - 1) * rangeY / (count.Item2 - 1) : 0.0);
            }
        }

        return new TileGrid(count.Item1, count.Item2, tiles.ToImmutable(), offsets.ToImmutable());
    }

    /// <summary>
    /// Sets each entry's device (and the devices linked to it) to the entry's settings, or to the
    /// override given for that device; with settable devices bypassed only the overrides are set.
    /// </summary>
    private string? SetDevices(TimeLapseContext context, IEnumerable<DeviceSettings> deviceSettings, string? position)
    {
        foreach (var entry in deviceSettings)
        {
            var settings = entry.Settings;
            if (context.OverrideSettableDevices?.TryGetValue(entry.Name, out var overrideSettings) == true)
                settings = overrideSettings;
            else if (context.BypassSettableDevices)
                continue;
            if (settings == null)
                continue;

            foreach (var device in GetSettableDevices(entry.Name) ?? ImmutableList<ISettableDevice>.Empty)
            {
                var error = device.Set(settings, position).Error;
                if (error != null)
                    return $"Device '{device.Name}' could not be set to '{settings}'. {error}";
            }
        }

        return null;
    }

    /// <summary>
    /// Photomanipulation follows the acquisition of a position when it is enabled for the position and for
    /// the time point, and a later time point will show its effect.
    /// </summary>
    private bool IsPhotomanipulated(TimeLapseContext context, AcquisitionUserSettings settings, string position)
    {
        var photomanipulation = settings.Photomanipulation;
        lock (photomanipulation.ObjectLock)
        {
            if (context.Type != TimeLapseContext.TimeLapseType.Classic || !photomanipulation.Enabled
                || context.TimePoint >= settings.Repetitions)
                return false;
            if (photomanipulation.Positions != null && !photomanipulation.Positions.Contains(position))
                return false;

            return photomanipulation.TimePointsAll
                   || photomanipulation.TimePoints?.Contains(context.TimePoint) == true
                   || (photomanipulation.AcquireNthTimePoint is { } nth && NthTimePointUtils.IsTimePointActive(context.TimePoint, nth));
        }
    }

    /// <summary>
    /// Moves to the position with its photomanipulation offsets, sets the filters and runs the region.
    /// </summary>
    private string? Photomanipulate(TimeLapseContext context, AcquisitionUserSettings settings, string position)
    {
        if (PhotomanipulationComponent == null)
            return "There is no photomanipulation component.";

        State = TimeLapseControllerState.Photomanipulation(context.VisibleTimePoint, position, context.LastTimePointDuration);
        var positionSettings = PhotomanipulationComponent.GetActivePositionSettings(position);
        if (positionSettings == null)
            return $"Photomanipulation settings of position '{position}' do not exist.";
        var region = PhotomanipulationComponent.GetActiveRegionSettings(positionSettings.Region);
        if (region == null)
            return $"Photomanipulation region '{positionSettings.Region}' does not exist.";

        var photomanipulation = (PhotomanipulationSettings)settings.Photomanipulation.Clone();
        var error = StageXYZComponent.Device.Move(position, null, null,
            [positionSettings.OffsetX, positionSettings.OffsetY, positionSettings.OffsetZ]).Error;
        if (error == null && IlluminationFilterWheelDevice != null && photomanipulation.IlluminationFilter != null)
            error = IlluminationFilterWheelDevice.Set(photomanipulation.IlluminationFilter).Error;
        foreach (var wheel in _emissionFilterWheelDevices)
        {
            if (error == null && _settings.PhotomanipulationEmissionFilter != null)
                error = wheel.Set(_settings.PhotomanipulationEmissionFilter).Error;
        }

        error ??= AcquisitionControllerComponent.Device.Photomanipulate(photomanipulation.Illumination, region,
            photomanipulation.IlluminationInternal, photomanipulation.IlluminationIntensityExternal).Error;
        return error == null ? null : $"Photomanipulation at position '{position}' failed. {error}";
    }

    /// <summary>
    /// Pauses after a position until ContinueFromPauseAfterPositionAcquired, a reset of the executor or Stop.
    /// </summary>
    private void PauseAfter(TimeLapseContext context, string position, CancellationToken ct)
    {
        State = TimeLapseControllerState.Paused(context.VisibleTimePoint, position, context.LastTimePointDuration, null);
        lock (_pauseLock)
        {
            _isPaused = true;
            _continueRequested = false;
            _pausedPosition = position;
            _pausedTimePoint = context.TimePoint;
            Monitor.PulseAll(_pauseLock);
            while (!_continueRequested && !ct.IsCancellationRequested)
                Monitor.Wait(_pauseLock, 200);
            _isPaused = false;
        }

        _pausedInTimePoint = true;
        State = TimeLapseControllerState.Acquiring(context.VisibleTimePoint, position, context.LastTimePointDuration);
    }

    private SettingsProfile GetSelectedProfile(TimeLapseContext context, AcquisitionUserSettings settings)
    {
        var index = context.SelectionContext!.SelectedSettingsProfile;
        return index >= 0 && index < settings.SettingsProfiles.Count
            ? settings.SettingsProfiles[index]
            : settings.SettingsProfiles.FirstOrDefault(p => p.Enabled) ?? settings.SettingsProfiles[0];
    }

    #endregion

    #region Validation and freezing

    /// <summary>
    /// Checks what the run will use: enabled profiles with enabled channels whose illumination, exposure,
    /// z-stack, positions, views and device settings exist, and the photomanipulation.
    /// </summary>
    private string? ValidateSettings(TimeLapseContext context, AcquisitionUserSettings settings)
    {
        lock (settings.ObjectLock)
        {
            var acquisitionController = AcquisitionControllerComponent.Device;
            var stage = StageXYZComponent.Device;
            var cameraSettings = CameraComponent.Device.DeviceSettings;

            var profiles = context.Type switch
            {
                TimeLapseContext.TimeLapseType.Classic => settings.SettingsProfiles.Where(p => p.Enabled).ToList(),
                TimeLapseContext.TimeLapseType.PreviewPhotomanipulation => [],
                _ => [GetSelectedProfile(context, settings)]
            };
            if (context.Type == TimeLapseContext.TimeLapseType.Classic && !profiles.Any(p => p.Channels.Any(c => c.Enabled)))
                return "No settings profile with an enabled channel is enabled.";

            foreach (var profile in profiles)
            {
                var views = context.OverrideViews ?? profile.Views;
                if (views == ViewOptions.None)
                    return $"Settings profile '{profile.Name}': views are not defined.";
                if (views != ViewOptions.View1 && (cameraSettings.Views != 2 || cameraSettings.Cameras == 2))
                    return $"Settings profile '{profile.Name}': the camera acquires only view 1.";
                if (profile.ZStack != null && stage.ZStackSettings.GetItem(profile.ZStack) == null)
                    return $"Settings profile '{profile.Name}': z-stack '{profile.ZStack}' does not exist.";
                var unknownPosition = profile.Positions?.FirstOrDefault(p => stage.PositionSettings.GetItem(p) == null);
                if (unknownPosition != null)
                    return $"Settings profile '{profile.Name}': position '{unknownPosition}' does not exist.";
                var error = ValidateDeviceSettings(context, settings.DeviceSettings) ?? ValidateDeviceSettings(context, profile.DeviceSettings);
                if (error != null)
                    return $"Settings profile '{profile.Name}': {error}";

                foreach (var channel in profile.Channels.Where(c => c.Enabled))
                {
                    if (acquisitionController.IlluminationSettings.GetItem(channel.Illumination) == null)
                        return $"Channel '{channel.Name}' of settings profile '{profile.Name}': illumination settings '{channel.Illumination}' do not exist.";
                    if (acquisitionController.ExposureSettings.GetItem(channel.Exposure) == null)
                        return $"Channel '{channel.Name}' of settings profile '{profile.Name}': exposure settings '{channel.Exposure}' do not exist.";
                    error = ValidateDeviceSettings(context, channel.DeviceSettings);
                    if (error != null)
                        return $"Channel '{channel.Name}' of settings profile '{profile.Name}': {error}";
                }
            }

            var photomanipulation = settings.Photomanipulation;
            if (context.Type == TimeLapseContext.TimeLapseType.PreviewPhotomanipulation
                || (context.Type == TimeLapseContext.TimeLapseType.Classic && photomanipulation.Enabled && PhotomanipulationComponent != null))
            {
                if (PhotomanipulationComponent == null)
                    return "There is no photomanipulation component.";
                if (photomanipulation.IlluminationInternal && acquisitionController.IlluminationSettings.GetItem(photomanipulation.Illumination) == null)
                    return $"Photomanipulation illumination settings '{photomanipulation.Illumination}' do not exist.";
                if (!photomanipulation.IlluminationInternal && photomanipulation.IlluminationIntensityExternal <= 0)
                    return "Photomanipulation external illumination intensity is not defined.";
                if (IlluminationFilterWheelDevice != null && IlluminationFilterWheelDevice.Settings.GetItem(photomanipulation.IlluminationFilter) == null)
                    return $"Photomanipulation illumination filter '{photomanipulation.IlluminationFilter}' does not exist.";
            }
        }

        return null;
    }

    private string? ValidateDeviceSettings(TimeLapseContext context, IEnumerable<DeviceSettings> deviceSettings)
    {
        if (context.BypassSettableDevices)
            return null;

        var entry = deviceSettings.FirstOrDefault(d => d.Settings == null
            && context.OverrideSettableDevices?.ContainsKey(d.Name) != true);
        return entry == null ? null : $"settings of device '{entry.Name}' are not defined.";
    }

    private IEnumerable<IUserSettingsOwner> GetOtherUserSettingsOwners()
    {
        return _components.OfType<IUserSettingsOwner>()
            .Where(o => (o as TimeLapseControllerComponent)?.TimeLapseController != this);
    }

    private void FreezeAll()
    {
        FreezeUserSettings();
        foreach (var owner in GetOtherUserSettingsOwners())
            owner.FreezeUserSettings();
    }

    private void UnfreezeAll()
    {
        UnfreezeUserSettings();
        foreach (var owner in GetOtherUserSettingsOwners())
            owner.UnfreezeUserSettings();
    }

    /// <summary>
    /// Freezes the pending values the UI must not change during a run: the experiment name, the channels'
    /// names, states and colours, the used z-stacks, the positions' ranges and the minimal tile overlap.
    /// </summary>
    private void FreezeProperties(TimeLapseContext context)
    {
        var stage = StageXYZComponent.Device;
        Freeze(context, AcquisitionSettings, nameof(AcquisitionUserSettings.ExperimentName));
        foreach (var profile in AcquisitionSettings.SettingsProfiles)
        {
            foreach (var channel in profile.Channels)
                Freeze(context, channel, nameof(ChannelSettings.Name), nameof(ChannelSettings.Enabled), nameof(ChannelSettings.Color));
            if (profile.Enabled && profile.ZStack != null && stage.ZStackSettings.GetItem(profile.ZStack) is { } zStack)
                Freeze(context, zStack, nameof(ZStackUserSettings.Step), nameof(ZStackUserSettings.Planes));
        }

        foreach (var position in stage.PositionSettings.GetItems())
            Freeze(context, position, nameof(PositionUserSettings.RangeXY), nameof(PositionUserSettings.RangeZ));
        Freeze(context, stage, nameof(stage.MinTileOverlap));
    }

    private static void Freeze(TimeLapseContext context, ModifiableObject item, params string[] propertyNames)
    {
        if (!context.FrozenItems.TryGetValue(item, out var frozen))
            context.FrozenItems[item] = frozen = [];
        foreach (var propertyName in propertyNames)
        {
            frozen.Add(propertyName);
            item.FreezeProperty(propertyName);
        }
    }

    private static void UnfreezeProperties(TimeLapseContext context)
    {
        foreach (var (item, propertyNames) in context.FrozenItems)
        {
            foreach (var propertyName in propertyNames)
                ((ModifiableObject)item).UnfreezeProperty(propertyName);
        }

        context.FrozenItems.Clear();
    }

    private IImmutableList<Tuple<string, string>> GetDeviceInfo(SetMode setMode)
    {
        return _settableDevices
            .Where(d => d.SetMode == setMode && string.IsNullOrEmpty(d.SetLinkedDevice))
            .Select(d => Tuple.Create(d.Name, d.SetLabel))
            .ToImmutableList();
    }

    #endregion

    #region ICommandExecutor

    public IResponse Execute(ICommand command, CancellationToken ct = default)
    {
        return command.Apply(this, ct);
    }

    /// <summary>
    /// Runs when a command client disconnects: no more pauses, and a pending one is released.
    /// </summary>
    public void ResetExecutor()
    {
        PauseAfterPosition = false;
        lock (_pauseLock)
        {
            if (_isPaused)
            {
                _isPaused = false;
                _continueRequested = true;
                Monitor.PulseAll(_pauseLock);
            }
        }
    }

    #endregion
}
