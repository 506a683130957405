/*
 * Carries the per-run state of one time lapse. The constructor fixes the run type and its optional
 * overrides for illumination, exposure, scan range, field of view, views and settable devices.
 * Mutable properties hold the running time point, timing values, save target and writer. Keyed
 * collections hold start times, frozen properties and preserved user settings. Snap and Live runs
 * are treated apart: they expose no visible time point and cannot save.
 */
namespace TimeLapseController.Services.TimeLapseController.Models;

using ImageIO.Services.ImageWriters;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using MicroscopeCommon.Models;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Settings.UserSettings;

internal class TimeLapseContext
{
    /// <summary>
    /// Only Snap and Live are singled out by VisibleTimePoint and CanSave; the other three behave
    /// alike in this class.
    /// </summary>
    public enum TimeLapseType
    {
        Snap,
        Live,
        Preview,
        PreviewPhotomanipulation,
        Classic
    }

    /// <summary>
    /// Each override parameter is nullable, so absence is represented by null.
    /// bypassSettableDevices is a plain flag.
    /// </summary>
    public TimeLapseContext(
        TimeLapseType type,
        bool?       overrideIllumination1,
        bool?       overrideIllumination2,
        int?        overrideExposureTime,
        int?        overrideScanRange,
        bool?       overrideScanFullFOV,
        ViewOptions? overrideViews,
        IImmutableDictionary<string, string>? overrideSettableDevices,
        bool              bypassSettableDevices
        )
    {
        this.Type             = type;
        this.OverrideIllumination1 = overrideIllumination1;
        this.OverrideIllumination2 = overrideIllumination2;
        this.OverrideExposureTime  = overrideExposureTime;
        this.OverrideScanRange     = overrideScanRange;
        this.OverrideScanFullFOV   = overrideScanFullFOV;
        this.OverrideViews         = overrideViews;
        this.OverrideSettableDevices = overrideSettableDevices;
        this.BypassSettableDevices = bypassSettableDevices;
        // All four collections start empty and are never replaced, so callers fill them in place.
        this.StartTimestamps       = new Dictionary<Tuple<string, string>, double>();
        this.StartDateTimes        = new Dictionary<Tuple<string, string>, DateTime>();
        this.FrozenItems           = new Dictionary<IPropertyFreezable, HashSet<string>>();
        this.PreservedItems        = new HashSet<UserSettingsItem>();
        // Starts empty and is assigned after construction.
        this.ExperimentDirectory   = string.Empty;
    }

    public TimeLapseType Type                 { get; }
    public bool?         OverrideIllumination1 { get; }
    public bool?         OverrideIllumination2 { get; }
    public int?          OverrideExposureTime  { get; }
    public int?          OverrideScanRange     { get; }
    public bool?         OverrideScanFullFOV   { get; }
    public ViewOptions?  OverrideViews         { get; }
    public IImmutableDictionary<string, string>? OverrideSettableDevices { get; }
    public bool          BypassSettableDevices { get; }

    /// <summary>
    /// Both dictionaries are keyed by a pair of strings. Tuple compares by value, so equal pairs
    /// find the same entry.
    /// </summary>
    public Dictionary<Tuple<string, string>, double>   StartTimestamps { get; }
    public Dictionary<Tuple<string, string>, DateTime> StartDateTimes  { get; }

    public Dictionary<IPropertyFreezable, HashSet<string>> FrozenItems    { get; }
    public HashSet<UserSettingsItem>                       PreservedItems { get; }

    public int       TimePoint               { get; set; }
    /// <summary>
    /// Example: a Classic run at TimePoint 3 reports 3, while a Live run at TimePoint 3 reports
    /// null.
    /// </summary>
    public int?      VisibleTimePoint        => (this.Type is TimeLapseType.Snap or TimeLapseType.Live) ? null : this.TimePoint;
    public double    Delay                   { get; set; }
    public double?   LastTimePointDuration   { get; set; }
    public bool      HasAcquiredFirstImage   { get; set; }
    /// <summary>
    /// This is the same type test as VisibleTimePoint, so any run that exposes a time point can
    /// also save.
    /// </summary>
    public bool      CanSave                 => this.Type is not (TimeLapseType.Snap or TimeLapseType.Live);
    public string    ExperimentDirectory     { get; set; }
    public SelectionContext? SelectionContext { get; set; }
    public IImageWriter?     ImageWriter      { get; set; }
}
