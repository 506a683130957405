/*
 * Device that can apply a named settings entry, optionally for a position, and describe its
 * settings; SetMode, SetLabel and SetLinkedDevice expose how and with what it is set.
 */
using MicroscopeCommon.Models.Commands.Executors;
using MicroscopeCommon.Models.Settings;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Settings.UserSettings;

namespace MicroscopeCommon.Services.Devices {
	public interface ISettableDevice : IDevice {
		IUserSettingsList<UserSettingsItem> Settings { get; }
		SetMode SetMode { get; }
		string SetLabel { get; }
		string SetLinkedDevice { get; }

		DeviceTaskResult Set(string settings, string position = null);
		string GetSettingsDescription(string settings, out string description);
	}
	
	public enum SetMode {
		BeforePosition,
		BeforeSettings,
		BeforeStack,
		None
	}
}
