/*
 * Holds the illumination, position and time-point choices for photomanipulation, with every
 * property read and written through the base class GetProperty and SetProperty. A null Positions
 * or TimePoints list means all of them, while an empty list means none, which Enabled reports as
 * disabled. Clone and CopyFrom copy each setting while holding ObjectLock, and the list references
 * are shared rather than copied.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.Text.Json.Serialization;

using SoftwareCommon.Models.Core;

namespace TimeLapseController.Models.Settings;

public class PhotomanipulationSettings : ModifiableObject, ICloneable
{
    /// <summary>
    /// Assigns through the properties the same values the DefaultValue attributes declare.
    /// </summary>
    public PhotomanipulationSettings()
    {
		IlluminationInternal = true;
		Illumination = null;
		IlluminationFilter = null;
		IlluminationIntensityExternal = 0.0;

		Positions = null;

		TimePoints = null;
		AcquireNthTimePoint = null;
	}

	public bool Enabled
	{
		get
		{
			// A null Positions counts as all positions, so only an empty list disables; for
			// example Positions = [] gives false whatever the time points are.
			var enabled = Positions is null || Positions.Count > 0;

			if (enabled)
			{
				// With positions allowed, time points disable only when TimePoints is an empty
				// list and AcquireNthTimePoint is null; for example TimePoints = [] with
				// AcquireNthTimePoint = 3 still gives true.
				enabled = TimePoints is null || TimePoints.Count > 0 || AcquireNthTimePoint.HasValue;
			}

			return enabled;
		}
	}

	[DefaultValue(true)]
	public bool IlluminationInternal
	{
		get => GetProperty(ref _illuminationInternal);
		set => SetProperty(ref _illuminationInternal, value);
	}
	private bool _illuminationInternal;

	[DefaultValue(null)]
	public string? Illumination
	{
		get => GetProperty(ref _illumination);
		set => SetProperty(ref _illumination, value);
	}
	private string? _illumination;

	[DefaultValue(null)]
	public string? IlluminationFilter
	{
		get => GetProperty(ref _illuminationFilter);
		set => SetProperty(ref _illuminationFilter, value);
	}
	private string? _illuminationFilter;

	[DefaultValue(0)]
	public double IlluminationIntensityExternal
	{
		get => GetProperty(ref _illuminationIntensityExternal);
		set => SetProperty(ref _illuminationIntensityExternal, value);
	}
	private double _illuminationIntensityExternal;

	[DefaultValue(null)]
	public IImmutableList<string>? Positions
	{
		get => GetProperty(ref _positions);
		set => SetProperty(ref _positions, value);
	}
	private IImmutableList<string>? _positions;

	/// <summary>
	/// Derived from Positions, so it is left out of JSON.
	/// </summary>
	[JsonIgnore]
	public bool PositionsAll => Positions is null;

	[DefaultValue(null)]
	public IImmutableList<int>? TimePoints
	{
		get => GetProperty(ref _timePoints);
		set => SetProperty(ref _timePoints, value);
	}
	private IImmutableList<int>? _timePoints;

	[DefaultValue(null)]
	public int? AcquireNthTimePoint
	{
		get => GetProperty(ref _acquireNthTimePoint);
		set => SetProperty(ref _acquireNthTimePoint, value);
	}
	private int? _acquireNthTimePoint;

	[JsonIgnore]
	public bool TimePointsAll => TimePoints is null && AcquireNthTimePoint is null;

    public object Clone()
	{
		// ModifiedVersion is copied too, so the clone reports the same version as its source.
		lock (ObjectLock)
		{
			var photomanipulationSettings = new PhotomanipulationSettings
			{
				IlluminationInternal = IlluminationInternal,
				Illumination = Illumination,
				IlluminationFilter = IlluminationFilter,
				IlluminationIntensityExternal = IlluminationIntensityExternal,

				Positions = Positions,
				
				TimePoints = TimePoints,
				AcquireNthTimePoint = AcquireNthTimePoint,

				ModifiedVersion = ModifiedVersion
			};

			return photomanipulationSettings;
		}
	}

	public void CopyFrom(PhotomanipulationSettings photomanipulationSettings)
	{
		// Holds this object's lock and then the source's lock; unlike Clone, ModifiedVersion is
		// not copied.
		lock (ObjectLock)
		{
			lock (photomanipulationSettings.ObjectLock)
			{
				IlluminationInternal = photomanipulationSettings.IlluminationInternal;
				Illumination = photomanipulationSettings.Illumination;
				IlluminationFilter = photomanipulationSettings.IlluminationFilter;
				IlluminationIntensityExternal = photomanipulationSettings.IlluminationIntensityExternal;

				Positions = photomanipulationSettings.Positions;
				
				TimePoints = photomanipulationSettings.TimePoints;
				AcquireNthTimePoint = photomanipulationSettings.AcquireNthTimePoint;
			}
		}
	}
}
