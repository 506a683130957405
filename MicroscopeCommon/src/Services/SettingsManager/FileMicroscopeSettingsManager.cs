/*
 * Locates microscope configuration files by building paths inside four directories and hands the
 * actual reading and writing to the inherited FileSettingsManager. Each directory property is
 * write-once under a shared lock, and every loader first checks that its directory is set and
 * throws InvalidOperationException if not, so the directories must be assigned before any load.
 * File names follow the pattern name plus a fixed suffix, such as "Stage_Component.json" for
 * component "Stage". Methods return an error message string, or null when they succeed.
 */
using MicroscopeCommon.Models.Settings;
using SoftwareCommon.Models.Settings;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Services.SettingsManager;
using SoftwareCommon.Utilities;
using System;
using System.IO;

namespace MicroscopeCommon.Services.SettingsManager
{
    public class FileMicroscopeSettingsManager : FileSettingsManager, IMicroscopeSettingsManager
    {
        private const string MicroscopeSettingsFile = "MicroscopeSettings.json";
        private const string ComponentSettingsSuffix = "_Component.json";
        private const string DriverSettingsSuffix = "_Driver.json";
        private const string ObjectiveSettingsSuffix = "_Objective.json";
        private const string ComponentImageSuffix = "_Image.png";

        private string _microscopeDirectory;
        private string _objectiveDirectory;
        private string _driverDirectory;
        private string _userDirectory;

        /// <summary>
        /// A single lock guards all four directory fields, so reads and the one-time writes never
        /// interleave.
        /// </summary>
        private readonly object _objectLock = new object();

        public string MicroscopeDirectory
        {
            get { lock (_objectLock) { return _microscopeDirectory; } }
            set
            {
                lock (_objectLock)
                {
                    // Only a non-null value blocks a later set, so assigning null while unset
                    // leaves the directory open to be set again; once set, the value never
                    // changes, which keeps each loader's null check and later path use consistent.
                    if (_microscopeDirectory != null) { throw new InvalidOperationException("Microscope directory is already set."); }
                    _microscopeDirectory = value;
                }
            }
        }

        public string ObjectiveDirectory
        {
            get { lock (_objectLock) { return _objectiveDirectory; } }
            set
            {
                lock (_objectLock)
                {
                    if (_objectiveDirectory != null) { throw new InvalidOperationException("Objective directory is already set."); }
                    _objectiveDirectory = value;
                }
            }
        }

        public string DriverDirectory
        {
            get { lock (_objectLock) { return _driverDirectory; } }
            set
            {
                lock (_objectLock)
                {
                    if (_driverDirectory != null) { throw new InvalidOperationException("Driver directory is already set."); }
                    _driverDirectory = value;
                }
            }
        }

        public string UserDirectory
        {
            get { lock (_objectLock) { return _userDirectory; } }
            set
            {
                lock (_objectLock)
                {
                    if (_userDirectory != null) { throw new InvalidOperationException("User directory is already set."); }
                    _userDirectory = value;
                }
            }
        }

        /// <summary>
        /// The directory is taken from the caller and not checked; with UserDirectory it writes
        /// "&lt;name&gt;_&lt;settingsName&gt;.json", the same path LoadUserSettings reads, so the
        /// two round-trip.
        /// </summary>
        public string SaveSettings<T>(string directory, string name, string settingsName, T settings)
            where T : ISettings
        {
            var settingsFile = Path.Combine(directory, name + "_" + settingsName + ".json");
            return SaveSettings(settingsFile, settings);
        }

        public string LoadMicroscopeSettings<T>(out T settings)
            where T : IMicroscopeSettings
        {
            if (MicroscopeDirectory == null) { throw new InvalidOperationException("Microscope directory is not set."); }

            var settingsFile = Path.Combine(MicroscopeDirectory, MicroscopeSettingsFile);
            return LoadSettings(settingsFile, out settings);
        }

        /// <summary>
        /// Reads only the type and label properties from the component file instead of loading the
        /// whole settings object; the type is read first and its error is returned straight away,
        /// leaving label null.
        /// </summary>
        public string GetComponentBasicInfo(string name, out string type, out string label)
        {
            if (MicroscopeDirectory == null) { throw new InvalidOperationException("Microscope directory is not set."); }

            type = null;
            label = null;

            var settingsFile = Path.Combine(MicroscopeDirectory, name + ComponentSettingsSuffix);

            var ret = Json.TryGetProperty(settingsFile, "ComponentType", out type);
            if (ret != null) { return ret; }

            ret = Json.TryGetProperty(settingsFile, "ComponentLabel", out label);
            if (ret != null) { return ret; }

            return null;
        }
    
        public string GetComponentImage(string name, out string imagePath)
        {
            if (MicroscopeDirectory == null) { throw new InvalidOperationException("Microscope directory is not set."); }

            // The path is set even when the file is missing, so callers get both the expected
            // location and the error message.
            imagePath = Path.Combine(MicroscopeDirectory, name + ComponentImageSuffix);
            if (!File.Exists(imagePath)) { return "No image for component " + name; }

            return null;
        }

        public string LoadComponentSettings<T>(string name, out T settings)
            where T : IComponentSettings
        {
            if (MicroscopeDirectory == null) { throw new InvalidOperationException("Microscope directory is not set."); }

            var settingsFile = Path.Combine(MicroscopeDirectory, name + ComponentSettingsSuffix);
            return LoadSettings(settingsFile, out settings);
        }

        public string LoadObjectiveSettings<T>(string name, out T settings, bool ignoreMissingSettings = false)
            where T : IObjectiveSettings
        {
            if (ObjectiveDirectory == null) { throw new InvalidOperationException("Objective directory is not set."); }

            var settingsFile = Path.Combine(ObjectiveDirectory, name + ObjectiveSettingsSuffix);
            return LoadSettings(settingsFile, out settings, ignoreMissingSettings);
        }

        public string SaveObjectiveSettings<T>(string name, T settings)
            where T : IObjectiveSettings
        {
            if (ObjectiveDirectory == null) { throw new InvalidOperationException("Objective directory is not set."); }

            var settingsFile = Path.Combine(ObjectiveDirectory, name + ObjectiveSettingsSuffix);
            // Passes true to the base save, which the other save path does not do.
            return SaveSettings(settingsFile, settings, true);
        }
        
        public string GetDriverType(string name, out string type)
        {
            if (DriverDirectory == null) { throw new InvalidOperationException("Driver directory is not set."); }

            // Reads only the "DriverType" property from "<name>_Driver.json", so a caller can pick
            // the settings type before calling LoadDriverSettings.
            return Json.TryGetProperty(Path.Combine(DriverDirectory, name + DriverSettingsSuffix), "DriverType", out type);
        }

        public string LoadDriverSettings<T>(string name, out T settings)
            where T : IDriverSettings
        {
            if (DriverDirectory == null) { throw new InvalidOperationException("Driver directory is not set."); }

            var settingsFile = Path.Combine(DriverDirectory, name + DriverSettingsSuffix);
            return LoadSettings(settingsFile, out settings);
        }

        public string LoadUserSettings<T>(string name, string settingsName, out T settings, bool ignoreMissingSettings = false)
            where T : IUserSettings
        {
            if (UserDirectory == null) { throw new InvalidOperationException("User directory is not set."); }

            // Uses the same "<name>_<settingsName>.json" pattern as SaveSettings and
            // LoadUserSettingsList, so a single-object file and a list file for the same names
            // share a path.
            var settingsFile = Path.Combine(UserDirectory, name + "_" + settingsName + ".json");
            return LoadUserSettings(settingsFile, out settings, null, ignoreMissingSettings);
        }

        public string LoadUserSettingsList<T>(string name, string settingsName, IUserSettingsList<T> userSettingsList, bool ignoreMissingSettings = false)
            where T : UserSettingsItem
        {
            if (UserDirectory == null) { throw new InvalidOperationException("User directory is not set."); }

            var settingsFile = Path.Combine(UserDirectory, name + "_" + settingsName + ".json");
            return LoadUserSettingsList(settingsFile, userSettingsList, null, ignoreMissingSettings);
        }
    }
}
