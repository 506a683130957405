using Newtonsoft.Json.Linq;
using NLog;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Utilities;
using System;
using System.Collections.Generic;
using System.IO;

namespace MicroscopeControl.Services.SettingsConverters
{
    /// <summary>
    /// 2.2.0.0      ->  2.2.1.0 
    /// 
    /// The version 2.2.1.0 contains new stage settings:
    /// 1) MinTileOverlap
    /// </summary>
    public class SettingsConverterV2_2_1_0 : ISettingsConverter
    {
        public Version TargetVersion => new Version(2, 2, 1, 0);

        /// <summary>
        /// Returns null on success, or the exception message on failure instead of throwing.
        /// </summary>
        public string Convert(string settingsDirectory)
        {
            try
            {
                Log.Debug("Converting user settings");
                foreach (var directory in Directory.GetDirectories(Path.Combine(settingsDirectory, UserDirectory)))
                {
                    Log.Debug("Converting directory " + Path.GetFileName(directory));

                    var settings = new Dictionary<string, object>();
                    settings[MinTileOverlapProperty] = DefaultMinTileOverlap;
                    // The path is built as the user directory joined with
                    // "STAGE_DeviceSettings.json".
                    Json.SaveToJsonFile(Path.Combine(directory, StageName + DeviceUserSettingsSuffix), settings);
                }

                // This runs only after every user directory has been written, so a failure partway
                // leaves the old version recorded.
                SettingsConverterV2_2_0_0.UpdateVersion(settingsDirectory, TargetVersion);
            }
            catch (Exception e)
            {
                return e.Message;
            }

            return null;
        }

        public Version GetVersion(string settingsDirectory) => SettingsConverterV2_2_0_0.GetApplicationVersion(settingsDirectory);

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private const string DeviceUserSettingsSuffix = "_DeviceSettings.json";
        private const string UserDirectory = "User";
        private const string MinTileOverlapProperty = "MinTileOverlap";
        private const string StageName = "STAGE";
        private const double DefaultMinTileOverlap = 10;
    }
}
