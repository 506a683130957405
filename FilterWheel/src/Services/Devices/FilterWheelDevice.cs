/*
 * Controls a filter wheel through a driver and maps named filter settings to wheel slots.
 * Initialize loads the component settings, the device user settings and the filter list, and must
 * succeed before other members use them. Each user-settings object has a pending copy that callers
 * edit and an active copy that moves, saves and descriptions read; they are one object until
 * FreezeUserSettings clones pending into active. Move and Set resolve a filter name to a slot and
 * pass it to MoveToTask, which calls the driver and tracks CurrentPosition; MoveTo targets a slot
 * directly.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using FilterWheel.Models;
using FilterWheel.Services.Devices.Models;
using FilterWheel.Services.Devices.Models.Commands;
using FilterWheel.Services.Drivers;
using FilterWheel.Services.Drivers.Models.Settings;
using MicroscopeCommon.Models.Commands;
using MicroscopeCommon.Models.Commands.Executors;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Devices;
using MicroscopeCommon.Utilities;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Settings;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Utilities;

namespace FilterWheel.Services.Devices;

public class FilterWheelDevice : BaseDevice<IFilterWheelDriver>, ISettableDevice
{
    #region Constructors and destructor
    /// <summary>
    /// The filter list is built here so the field can be readonly; Initialize fills this same
    /// instance, which the active field aliases until a freeze.
    /// </summary>
    public FilterWheelDevice()
    {
        _pendingFilterUserSettings = new UserSettingsList<FilterUserSettings>( "Filter", null );
        _pendingFilterUserSettings.SetOwner( this );
        _activeFilterUserSettings = _pendingFilterUserSettings;
    }
    #endregion


    #region Constants
    private const string DeviceUserSettingsName = "DeviceSettings";
    private const string FilterSettingsName     = "FilterSettings";
    #endregion


    #region Members
    private FilterWheelComponentSettings            _deviceSettings;
    private FilterWheelDeviceUserSettings           _activeDeviceUserSettings;
    private FilterWheelDeviceUserSettings           _pendingDeviceUserSettings;
    private UserSettingsList<FilterUserSettings> _activeFilterUserSettings;
    private readonly UserSettingsList<FilterUserSettings> _pendingFilterUserSettings;
    private string                               _currentFilter;
    private int?                                 _currentPosition;
    #endregion


    #region Properties
    #region Overridden
    protected override ReadOnlyCollection<Type> DriversType =>
        new List<Type> { typeof(MAC6000FilterWheelDriver), typeof(SerialFilterWheelDriver), typeof(SoftwareFilterWheelDriver) }.AsReadOnly();

    /// <summary>
    /// Callers edit this pending list; moves and saves read the active one, which differs only
    /// while frozen.
    /// </summary>
    public UserSettingsList<FilterUserSettings> FilterSettings => _pendingFilterUserSettings;
    public IUserSettingsList<UserSettingsItem> Settings => FilterSettings;
    public SetMode SetMode => _deviceSettings.SetMode;
    public string SetLabel => _deviceSettings.SetLabel;
    public string SetLinkedDevice => _deviceSettings.SetLinkedDevice;

    public override ReadOnlyCollection<Type> CommandsType =>
        base.CommandsType.Concat( new List<Type> { typeof(MoveCommand), typeof(MoveToCommand) } ).ToList().AsReadOnly();

    public override bool HasPendingChanges
    {
        get
        {
            lock ( ObjectLock )
            {
                // Unfrozen, each pair references one object, so this is false; frozen, it compares
                // the pending copies' ModifiedVersion with that of the copies taken at freeze
                // time.
                if ( _pendingDeviceUserSettings.ModifiedVersion != _activeDeviceUserSettings.ModifiedVersion ) return true;
                if ( _pendingFilterUserSettings.ModifiedVersion != _activeFilterUserSettings.ModifiedVersion ) return true;
                return false;
            }
        }
    }
    #endregion

    #region Added
    public string CurrentFilter
    {
        get => GetProperty( ref _currentFilter );
        set
        {
            // Returns early on equal values so SetProperty runs only on a real change.
            if ( _currentFilter == value ) return;
            SetProperty( ref _currentFilter, value );
        }
    }

    /// <summary>
    /// Slot last reached through the driver; null before the first successful move, after a failed
    /// one and after a disconnect.
    /// </summary>
    public int? CurrentPosition
    {
        get => GetProperty( ref _currentPosition );
        set
        {
            if ( _currentPosition == value ) return;
            SetProperty( ref _currentPosition, value );
        }
    }
    #endregion
    #endregion


    #region Methods
    #region Initialization
    /// <summary>
    /// Each step needs the previous one; the first error is returned with a prefix naming the
    /// failing settings, and null means success.
    /// </summary>
    public override string Initialize( string name, MicroscopeAppServices services )
    {
        string Error = base.Initialize( name, services );
        if ( Error != null ) return Error;

        Error = services.SettingsManager.LoadComponentSettings( name, out _deviceSettings );
        if ( Error != null ) return "Settings are not valid. " + Error;

        Error = _deviceSettings.ValidateSettings();
        if ( Error != null ) return "Settings are not valid. " + Error;

        Error = services.SettingsManager.LoadUserSettings( name,
                                                                         DeviceUserSettingsName,
                                                                         out _pendingDeviceUserSettings,
                                                                         false );
        if ( Error != null ) return "User settings are not valid. " + Error;

        // The loaded object becomes both pending and active, so nothing is pending right after
        // Initialize.
        _pendingDeviceUserSettings.SetOwner( this );
        _activeDeviceUserSettings = _pendingDeviceUserSettings;

        // Loads into the constructor's instance instead of replacing it, keeping the active alias
        // valid.
        Error = services.SettingsManager.LoadUserSettingsList( name,
                                                                               FilterSettingsName,
                                                                               _pendingFilterUserSettings,
                                                                               false );
        if ( Error != null ) return "Filter settings are not valid. " + Error;

        return null;
    }
    #endregion


    #region Overridden
    /// <summary>
    /// Saves the active copies, so while frozen the state captured at freeze time is written; a
    /// device-settings error skips the filter list.
    /// </summary>
    public override string SaveUserSettings( string directory )
    {
        lock ( ObjectLock )
        {
            string Error = Services.SettingsManager.SaveSettings( directory,
                                                                           Name,
                                                                           DeviceUserSettingsName,
                                                                           _activeDeviceUserSettings );
            if ( Error != null ) return Error;

            Error = Services.SettingsManager.SaveSettings( directory, Name, FilterSettingsName, _activeFilterUserSettings );
            if ( Error != null ) return Error;
        }

        return null;
    }

    /// <summary>
    /// Later edits to the pending copies no longer reach moves, saves or descriptions until
    /// UnfreezeUserSettings points active back at them.
    /// </summary>
    public override void FreezeUserSettings()
    {
        lock ( ObjectLock )
        {
            _activeDeviceUserSettings = ( FilterWheelDeviceUserSettings )_pendingDeviceUserSettings.Clone();
            _activeDeviceUserSettings.SetOwner( this );

            _activeFilterUserSettings = ( UserSettingsList<FilterUserSettings> )_pendingFilterUserSettings.Clone();
            _activeFilterUserSettings.SetOwner( this );
        }
    }

    public override void UnfreezeUserSettings()
    {
        lock ( ObjectLock )
        {
            _activeDeviceUserSettings = _pendingDeviceUserSettings;
            _activeFilterUserSettings = _pendingFilterUserSettings;
        }
    }
    #endregion

    #region ISettableDevice Members
    /// <summary>
    /// An unknown name returns an error and leaves description empty; a filter at slot 3 yields
    /// "pos: 3".
    /// </summary>
    public string GetSettingsDescription( string settings, out string description )
    {
        description = "";

        FilterUserSettings FilterSettings = _activeFilterUserSettings.GetItem( settings );
        if ( FilterSettings == null ) return $"Filter settings '{settings}' does not exit.";

        description = string.Format( "pos: {0}", FilterSettings.Position );
        return null;
    }
    #endregion
    #endregion


    #region Tasks
    #region Overridden Tasks
    /// <summary>
    /// After the base connect succeeds, moves to the filter named in the active device user
    /// settings; a failed move fails the connect.
    /// </summary>
    protected override string ConnectTask()
    {
        string Error = base.ConnectTask();
        if ( Error != null ) return Error;

        string CurrentFilter;
        lock ( ObjectLock )
        {
            CurrentFilter = _activeDeviceUserSettings.FilterSettings;
        }

        // No force is needed after a reconnect: DisconnectTask clears CurrentPosition, so
        // MoveToTask cannot skip the driver.
        return MoveTask( CurrentFilter, false );
    }

    /// <summary>
    /// Clears the tracked filter and slot before the base disconnect so neither is reported while
    /// disconnected.
    /// </summary>
    protected override string DisconnectTask()
    {
        CurrentPosition = null;
        CurrentFilter   = null;
        return base.DisconnectTask();
    }
    #endregion


    #region ISettableDevice Task Members
    /// <summary>
    /// position is not used; settings is treated as a filter name and moved to without force.
    /// </summary>
    public DeviceTaskResult Set( string settings, string position = null )
    {
        return Move( settings );
    }
    #endregion
    #endregion


    #region Public Task Methods
    public DeviceTaskResult Move( string filter, bool force = false )
    {
        return InvokeTask( () => MoveTask( filter, force ) );
    }

    public DeviceTaskResult BeginMove( string filter, bool force = false )
    {
        return BeginInvokeTask( () => MoveTask( filter, force ) );
    }
    #endregion

    #region Task Methods
    private string MoveTask( string filter, bool force = false )
    {
        FilterUserSettings FilterSettings;
        // The lock covers only the lookup; the driver move runs outside it.
        lock ( ObjectLock )
        {
            FilterSettings = _activeFilterUserSettings.GetItem( filter );
        }

        // An unknown name returns before any driver call, leaving CurrentFilter and
        // CurrentPosition unchanged.
        if ( FilterSettings == null ) return $"Filter settings '{filter}' does not exit.";
        int Position = FilterSettings.Position;
        string Error = MoveToTask( Position, force );
        // On failure CurrentFilter is cleared alongside the CurrentPosition that MoveToTask
        // clears; on success, a filter at slot 4 leaves CurrentPosition 4 and CurrentFilter set to
        // its name.
        if ( Error != null )
        {
            CurrentFilter = null;
            return Error;
        }

        CurrentFilter = filter;
        return null;
    }

    /// <summary>
    /// The filter set at the reached slot, if any, becomes CurrentFilter.
    /// </summary>
    public DeviceTaskResult MoveTo( int position, bool force = false )
    {
        return InvokeTask( () =>
        {
            string Error = MoveToTask( position, force );
            lock ( ObjectLock )
            {
                // The first filter whose Position matches wins; with none at that slot, or on
                // error, CurrentFilter becomes null.
                CurrentFilter = Error == null ? _activeFilterUserSettings.GetItems().FirstOrDefault( f => f.Position == position )?.Name : null;
            }
            return Error;
        } );
    }

    private string MoveToTask( int position, bool force )
    {
        // At slot 3, MoveToTask(3, false) returns null without calling the driver, while
        // MoveToTask(3, true) calls Driver.Move(3); a null CurrentPosition never matches, so an
        // unknown slot always reaches the driver.
        if ( CurrentPosition == position && !force ) return null;

        string Error = Driver.Move( position );

        if ( Error != null )
        {
            // The slot is now unknown, so the next move cannot be skipped.
            CurrentPosition = null;
            return Error;
        }

        CurrentPosition = position;
        return null;
    }
    #endregion
}
