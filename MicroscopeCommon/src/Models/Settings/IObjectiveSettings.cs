using SoftwareCommon.Models.Settings;

namespace MicroscopeCommon.Models.Settings {
	/// <summary>
	/// Settings that depend on the mounted objective, stored as name_Objective.json in the objective directory.
	/// </summary>
	public interface IObjectiveSettings : ISettings {
	}
}
