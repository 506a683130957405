/*
 * Settings contract whose JSON must carry a driver type name.
 */
using Newtonsoft.Json;
using SoftwareCommon.Models.Settings;

namespace MicroscopeCommon.Models.Settings {
	public interface IDriverSettings : ISettings {
		[JsonRequired]
		string DriverType { get; }
	}
}
