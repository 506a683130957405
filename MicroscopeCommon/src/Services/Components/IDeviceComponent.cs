/*
 * A component that exposes the device it drives.
 */
namespace MicroscopeCommon.Services.Components {
	public interface IDeviceComponent : IComponent {
		Devices.IDevice Device { get; }
	}
}
