/*
 * Driver contract whose string methods return an error text or null; BaseDevice calls Connect,
 * Disconnect, Ping and Update on its device thread.
 */
using SoftwareCommon.Models.Core;

namespace MicroscopeCommon.Services.Drivers {
	public interface IDeviceDriver {
		bool IsConnected { get; }

		string Initialize(string name, MicroscopeAppServices services);

		string Connect();
		string Disconnect();
		string Ping();
		string Update();
	}
}
