/*
 * Settings contract whose JSON must carry a label and a type name for each component entry.
 */
using Newtonsoft.Json;
using SoftwareCommon.Models.Settings;

namespace MicroscopeCommon.Models.Settings {
	public interface IComponentSettings : ISettings {
		[JsonRequired]
		string ComponentLabel { get; }
		
		[JsonRequired]
		string ComponentType { get; }
	}
}
