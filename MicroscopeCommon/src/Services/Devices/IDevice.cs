/*
 * Device contract combining change notification, command execution, user settings and disposal. In
 * BaseDevice, Initialize precedes StartDeviceThread, Connect, Disconnect and Ping block, and their
 * Begin forms only queue the task.
 */
using System;
using MicroscopeCommon.Models.Commands.Executors;
using MicroscopeCommon.Models.Settings;
using SoftwareCommon.Models.Core;

namespace MicroscopeCommon.Services.Devices {
	public interface IDevice : IAdvancedModifiable, ICommandExecutor, IUserSettingsOwner, IDisposable {
		DeviceStatus DeviceStatus { get; }
		DeviceTaskState DeviceTaskState { get; }

		string Name { get; }


		string Initialize(string name, MicroscopeAppServices services);
		void StartDeviceThread();

		DeviceTaskResult Connect();
		DeviceTaskResult BeginConnect();
		
		DeviceTaskResult Disconnect();
		DeviceTaskResult BeginDisconnect();
		
		DeviceTaskResult Ping();
		DeviceTaskResult WaitReady(int timeout = -1);
	}
}
