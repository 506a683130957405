using System.Collections.Immutable;
using System.ComponentModel;

using MicroscopeCommon.Models.Settings;

namespace TimeLapseController.Models.Settings;

/// <summary>
/// Names of the devices this component drives. The three required names must be given at
/// initialisation, and the optional ones default to null.
/// </summary>
public class TimeLapseControllerComponentSettings : BaseComponentSettings<TimeLapseControllerComponent>
{
	#region Properties

	[DefaultValue(false)]
	public bool VerifyCameraImageReceived { get; init; }

	public required string StageXYZName { get; init; }
	public required string CameraName { get; init; }
	public required string AcquisitionControllerName { get; init; }
	[DefaultValue(null)]
	public string? ObjectiveBlockName { get; init; }
    [DefaultValue(null)]
    public IImmutableList<string>? SettableDevices { get; init; }

    [DefaultValue(null)]
    public string? PhotomanName { get; init; }
    [DefaultValue(null)]
    public string? IlluminationFilterWheelName { get; init; }
    [DefaultValue(null)]
    public IImmutableList<string>? EmissionFilterWheelsName { get; init; }

    [DefaultValue(null)]
    public string? PhotomanipulationEmissionFilter { get; init; }

    #endregion
}
