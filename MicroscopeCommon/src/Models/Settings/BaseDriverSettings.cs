/*
 * Settings base whose DriverType is computed from D by dropping "Driver"; for example, StageDriver
 * gives "Stage".
 */
using MicroscopeCommon.Services.Drivers;
using Newtonsoft.Json;

namespace MicroscopeCommon.Models.Settings {
	public abstract class BaseDriverSettings<D> : IDriverSettings where D : IDeviceDriver {
		[JsonRequired]
		public string DriverType => DriverUtils.GetDriverTypeName(typeof(D));
	}
}
