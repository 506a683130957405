/*
 * Settings base whose ComponentType is computed from C and not stored; for example, a C named
 * CameraComponent gives "Camera".
 */
using MicroscopeCommon.Services.Components;
using Newtonsoft.Json;

namespace MicroscopeCommon.Models.Settings {
	public abstract class BaseComponentSettings<C> : IComponentSettings where C : IComponent {
		[JsonRequired]
		public string ComponentType => ComponentUtils.GetComponentTypeName(typeof(C));
		
		[JsonRequired]
		public string ComponentLabel { get; set; }
	}
}
