/*
 * Maps a component type to its settings name by removing the text "Component" wherever it occurs
 * in the type name.
 */
using System;

namespace MicroscopeCommon.Services.Components {
	public static class ComponentUtils {
		private const string ComponentTypeSuffix = "Component";

		public static string GetComponentTypeName(Type componentType) {
			return componentType.Name.Replace(ComponentTypeSuffix, "");
		}
	}
}
