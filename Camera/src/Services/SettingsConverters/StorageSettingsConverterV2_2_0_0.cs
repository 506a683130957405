using MicroscopeCommon.Services.SettingsConverter;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SoftwareCommon.Services.SettingsConverter;
using System;
using System.Collections.Generic;
using System.Linq;
using SoftwareCommon.Utilities;

namespace Camera.Services.SettingsConverters
{
    public class StorageSettingsConverterV2_2_0_0 : IUserSettingsConverter
    {
        #region Fields

        /// <summary>
        /// Matching uses exact, case-sensitive string equality against the item's Format value.
        /// </summary>
        private static readonly List<string> FormatsToRemove = new List<string>() { "TIFF Stack", "TIFF Image" };
        private const string ItemsProperty = "Items";
        private const string FormatProperty = "Format";

        #endregion

        #region Properties

        public Version TargetVersion
        {
            get
            {
                return new Version(2, 2, 0, 0);
            }
        }

        #endregion

        #region Methods

        public string Convert(string jsonSettings, out string convertedJsonSettings)
        {
            // Set first, so the out value is null on every failure path.
            convertedJsonSettings = null;

            try
            {
                // Remove items that use obsolete formats
                var jObject = Json.LoadFromJsonString<JObject>(jsonSettings);
                // If Items is missing, the indexer gives null and the foreach below throws; a
                // non-array value makes this cast throw. Either way the catch turns it into a
                // returned message.
                var jArray = (JArray)jObject[ItemsProperty];
                var toRemove = new List<JToken>();
                foreach (JToken item in jArray)
                    if (FormatsToRemove.Contains(item[FormatProperty].Value<string>()))
                        toRemove.Add(item);
                // Removal happens in a second pass because changing a JArray while enumerating it
                // throws.
                foreach (var item in toRemove)
                    jArray.Remove(item);
                convertedJsonSettings = JsonConvert.SerializeObject(jObject);
            }
            catch (Exception e)
            {
                // Any failure aborts the whole conversion: nothing is partly converted, and only
                // the exception message is returned.
                return e.Message;
            }

            return null;
        }

        public Version GetVersion(string jsonSettings)
        {
            // Version detection is delegated to the list converter for the same target version.
            return new UserSettingsListConverterV2_2_0_0().GetVersion(jsonSettings);
        }

        #endregion
    }
}
