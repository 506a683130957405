/*
 * Maps a driver type to its settings name by removing the text "Driver" wherever it occurs in the
 * type name.
 */
using System;

namespace MicroscopeCommon.Services.Drivers {
	public static class DriverUtils {
		private const string DriverTypeSuffix = "Driver";

		public static string GetDriverTypeName(Type driverType) {
			return driverType.Name.Replace(DriverTypeSuffix, "");
		}
	}
}
