/*
 * Migrates a settings directory to version 2.2.0.0. Convert adds default sensor patterns to
 * ApplicationSettings.json when they are absent, saves the file, and then stamps the version into
 * it and into each listed user settings file. GetVersion reads the stored version back and yields
 * null when it cannot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using NLog;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Utilities;

namespace EnvironmentControl.Services.SettingsConverter
{
    public class SettingsConverterV2_2_0_0 : ISettingsConverter
    {
        #region Constants

        private const string ApplicationSettingsFile = "ApplicationSettings.json";

        private const string VersionProperty = "Version";
        private const string RegExCO2Property = "RegExCO2";
        private const string RegExO2Property = "RegExO2";

        private const string DefaultRegExCO2 = @"Z (?<CO2Conc>[0-9]+)";
        private const string DefaultRegExO2 = @"% (?<O2Conc>[0-9\.]+)";

        /// <summary>
        /// These names match the gas settings file of EnvironmentController and the PID_EIntegrals
        /// prefix plus gas name used by PIDController.
        /// </summary>
        private static readonly ReadOnlyCollection<string> UserSettingsFiles = new List<string>
        {
            "GasSettings.json",
            "PID_EIntegralsCO2.json",
            "PID_EIntegralsO2.json",
        }.AsReadOnly();

        #endregion

        #region Properties

        public Version TargetVersion => new Version(2, 2, 0, 0);

        #endregion

        #region Methods

        public string Convert(string settingsDirectory)
        {
            try
            {
                var applicationSettingsFilePath = Path.Combine(settingsDirectory, ApplicationSettingsFile);
                // The file is read as a generic dictionary, so the entries that are not touched
                // are written back together with the added ones.
                var applicationSettings = Json.LoadFromJsonFile<Dictionary<string, object>>(applicationSettingsFilePath);

                // Keys that already exist keep their values, so running Convert twice adds nothing
                // the second time.
                if (!applicationSettings.ContainsKey(RegExCO2Property))
                    applicationSettings[RegExCO2Property] = DefaultRegExCO2;
                if (!applicationSettings.ContainsKey(RegExO2Property))
                    applicationSettings[RegExO2Property] = DefaultRegExO2;

                Json.SaveToJsonFile(applicationSettingsFilePath, applicationSettings);

                // If any step throws, the remaining steps are skipped and the exception message is
                // returned instead of null.
                UpdateVersion(settingsDirectory, TargetVersion);
            }
            catch (Exception e)
            {
                return e.Message;
            }

            return null;
        }

        public Version GetVersion(string settingsDirectory)
        {
            try
            {
                var applicationSettingsFilePath = Path.Combine(settingsDirectory, ApplicationSettingsFile);

                var applicationSettings = Json.LoadFromJsonFile<Dictionary<string, object>>(applicationSettingsFilePath);
                if (applicationSettings.TryGetValue(VersionProperty, out var storedVersion))
                {
                    if (storedVersion is string storedVersionString)
                    {
                        return new Version(storedVersionString);
                    }
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// The application settings file is stamped first, then each user file in list order. A
        /// throw partway through leaves the later files unchanged.
        /// </summary>
        public static void UpdateVersion(string settingsDirectory, Version version)
        {
            var applicationSettingsFilePath = Path.Combine(settingsDirectory, ApplicationSettingsFile);

            Json.SetProperty(applicationSettingsFilePath, VersionProperty, version.ToString());

            foreach (var userSettingsFile in UserSettingsFiles)
            {
                var userSettingsFilePath = Path.Combine(settingsDirectory, userSettingsFile);

                Json.SetProperty(userSettingsFilePath, VersionProperty, version.ToString());
            }
        }

        #endregion

        #region Logging

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        #endregion
    }
}
