namespace MicroscopeCommon.Models.Settings {
	public interface IUserSettingsOwner {
		/// <summary>
		/// True when user settings have changed since they were last saved.
		/// </summary>
		bool HasPendingChanges { get; }

		/// <summary>
		/// Save user settings in the specified directory.
		/// </summary>
		string SaveUserSettings(string directory);
		
		/// <summary>
		/// Puts the user settings in a frozen state so that it is guaranteed that no modification occurs when the settings are recorded.
		/// </summary>
		void FreezeUserSettings();
		
		/// <summary>
		/// Returns the user settings in a normal state so that it can be modified again.
		/// </summary>
		void UnfreezeUserSettings();
	}
}
