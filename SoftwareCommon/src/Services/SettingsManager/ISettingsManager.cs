/*
 * Declares the settings file operations: loading and saving plain settings, and loading user
 * settings and user settings lists, where the latter two may first pass the file text through a
 * conversion manager.
 */
using SoftwareCommon.Models.Settings;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Services.SettingsConverter;

namespace SoftwareCommon.Services.SettingsManager
{
    /// <summary>
    /// Loads and saves settings files. Every method returns an error message, or null on success.
    /// </summary>
    public interface ISettingsManager
    {
        string LoadSettings<T>(string settingsFile, out T settings, bool ignoreMissingSettings = false)
            where T : ISettings;

        string SaveSettings<T>(string settingsFile, T settings, bool flag = false)
            where T : ISettings;

        string LoadUserSettings<T>(string settingsFile, out T settings,
                                   UserSettingsConversionManager conversionManager = null,
                                   bool ignoreMissingSettings = false)
            where T : IUserSettings;

        /// <summary>
        /// The list is filled in place rather than returned, so the caller supplies the instance it
        /// keeps.
        /// </summary>
        string LoadUserSettingsList<T>(string settingsFile, IUserSettingsList<T> userSettingsList,
                                       UserSettingsConversionManager conversionManager = null,
                                       bool ignoreMissingSettings = false)
            where T : UserSettingsItem;
    }
}
