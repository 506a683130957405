using System;
using MicroscopeCommon.Models.Settings;
using SoftwareCommon.Models.Settings;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Services.SettingsManager;

namespace MicroscopeCommon.Services.SettingsManager
{
    /// <summary>
    /// Each member returns its result as a string, and loaded values come back through out
    /// parameters or a caller-supplied list.
    /// </summary>
    public interface IMicroscopeSettingsManager : ISettingsManager
    {
        /// <summary>
        /// Call service to do save settings
        /// </summary>
        /// <typeparam name="T"> Given class by settings setup </typeparam>
        /// <param name="directory">The settings directory contain the settings </param>
        /// <param name="name">Setting file name</param>
        /// <param name="settingsName">Name of settings</param>
        /// <param name="settings">An existent setting item</param>
        string SaveSettings<T>(String directory, String name, string settingsName, T settings) where T : ISettings;

        /// <summary>
        /// Call service To load current microscope's Settings
        /// </summary>
        /// <typeparam name="T"> Given class by settings setup </typeparam>
        /// <param name="settings">A microscope setting class instance</param>
        string LoadMicroscopeSettings<T>(out T settings) where T : IMicroscopeSettings;

        /// <summary>
        /// Get basic information of a component defined by the global microscope configuration.
        /// </summary>
        /// <param name="name">Name or alias of the component</param>
        /// <param name="type">component type</param>
        /// <param name="label">component label</param>
        String GetComponentBasicInfo(String name, out String type, out String label);

        /// <summary>
        /// Get the component image path.
        /// </summary>
        string GetComponentImage(string name, out string imagePath);

        /// <summary>
        /// Call service to load the component settings.
        /// </summary>
        /// <typeparam name="T"> Given class by settings setup </typeparam>
        /// <param name="name">Name or alias of the component</param>
        /// <param name="settings">component Settings class</param>
        string LoadComponentSettings<T>(string name, out T settings) where T : IComponentSettings;

        /// <summary>
        /// Call service to load the objective settings.
        /// </summary>
        /// <typeparam name="T"> Given class by settings setup </typeparam>
        /// <param name="name">Name or alias of the component</param>
        /// <param name="settings">objective Settings class</param>
        /// <param name="ignoreMissingSettings"> If set true, ignore deserialization error introduced by missing setting item. </param>
        string LoadObjectiveSettings<T>(string name, out T settings, bool ignoreMissingSettings = false) where T : IObjectiveSettings;


        /// <summary>
        /// Call service to save the objective settings
        /// </summary>
        string SaveObjectiveSettings<T>(string name, T settings) where T : IObjectiveSettings;

        /// <summary>
        /// Call service to Get Driver's Type
        /// </summary>
        /// <param name="name">Driver Name</param>
        /// <param name="type">Out Driver type </param>
        string GetDriverType(string name, out string type);

        /// <summary>
        /// Call service to Get Driver's Settings
        /// </summary>
        /// <typeparam name="T"> Given class by settings setup </typeparam>
        /// <param name="name">Driver Name</param>
        /// <param name="settings">Driver Settings</param>
        string LoadDriverSettings<T>(string name, out T settings) where T : IDriverSettings;

        /// <summary>
        /// Call service to Get current user's Settings
        /// </summary>
        /// <typeparam name="T"> Given class by settings setup </typeparam>
        /// <param name="name">Name or alias of the component or user</param>
        /// <param name="settingsName">Setting Name</param>
        /// <param name="settings">user settings class</param>
        /// <param name="ignoreMissingSettings">If set true, ignore deserialization error introduced by missing setting item.</param>
        string LoadUserSettings<T>(string name, string settingsName, out T settings, bool ignoreMissingSettings = false) where T : IUserSettings;

        /// <summary>
        /// Call service to Get Given User Settings List
        /// </summary>
        /// <typeparam name="T"> Given class by settings setup </typeparam>
        /// <param name="name">Name or alias of the component or user</param>
        /// <param name="settingsName">Setting Name</param>
        /// <param name="userSettingsList">given user settings list, in read-only mode </param>
        /// <param name="ignoreMissingSettings">If set true, ignore deserialization error introduced by missing setting item.</param>
        string LoadUserSettingsList<T>(string name, string settingsName, IUserSettingsList<T> userSettingsList, bool ignoreMissingSettings = false) where T : UserSettingsItem;

    }
}
