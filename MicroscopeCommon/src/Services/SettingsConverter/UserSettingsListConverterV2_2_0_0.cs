/*
 * Upgrades a user settings file from a bare JSON list of settings dictionaries to an object that
 * wraps that list under "Items" and records "Version" as 2.2.0.0. Convert and GetVersion both
 * swallow exceptions; Convert reports an error as a message string and null on success, and
 * GetVersion reports any failure as null.
 */
using Newtonsoft.Json;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Utilities;
using System;
using System.Collections.Generic;

namespace MicroscopeCommon.Services.SettingsConverter
{
    public class UserSettingsListConverterV2_2_0_0 : IUserSettingsConverter
    {
        private const string ItemsProperty = "Items";
        private const string VersionProperty = "Version";
        public Version TargetVersion => new Version(2, 2, 0, 0);

        public string Convert(string jsonSettings, out string convertedJsonSettings)
        {
            // Cleared first so a failed conversion leaves the output null rather than half
            // written.
            convertedJsonSettings = null;
            
            try
            {
                var jsonConversion = new Dictionary<string, object>();
                var userSettingsList = Json.LoadFromJsonString< List<Dictionary<string, object>>>(jsonSettings);
                
                jsonConversion[ItemsProperty] = userSettingsList;
                jsonConversion[VersionProperty] = TargetVersion.ToString();
                convertedJsonSettings = JsonConvert.SerializeObject(jsonConversion);
            }
            catch (Exception exception)
            {
                return exception.Message;
            }
            
            return null;
        }

        public Version GetVersion(string jsonSettings)
        {
            try
            {
                var jsonContent = Json.LoadFromJsonString<Dictionary<string, object>>(jsonSettings);
                
                // A missing "Version" key, a non-string value, or a string that Version cannot
                // parse all end in null.
                if (jsonContent.TryGetValue(VersionProperty, out var versionValue))
                {
                    if (versionValue is string version)
                    {
                        return new Version(version);
                    }
                }
            }
            catch (Exception)
            {
            }
            
            return null;
        }
    }
}
