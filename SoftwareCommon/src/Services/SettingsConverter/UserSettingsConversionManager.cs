using System;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json.Linq;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Utilities;

namespace SoftwareCommon.Services.SettingsConverter
{
    /// <summary>
    /// Brings the JSON text of one user-settings file up to date with a set of <see cref="IUserSettingsConverter"/>s.
    /// </summary>
    public class UserSettingsConversionManager
    {
        private const string VersionProperty = "Version";

        private readonly ReadOnlyCollection<IUserSettingsConverter> _converters;

        public UserSettingsConversionManager(ReadOnlyCollection<IUserSettingsConverter> converters)
        {
            _converters = converters;
        }

        /// <summary>
        /// Selects, once and from the text's version before any conversion, the converters that target a higher
        /// version (all for unversioned text), applies them in ascending target order (list order for equal
        /// targets) and stamps the last target as "Version". convertedJsonSettings is the input when nothing
        /// applies. Returns the first error, or null.
        /// </summary>
        public string Convert(string jsonSettings, out string convertedJsonSettings, ILogManager logManager = null)
        {
            convertedJsonSettings = jsonSettings;
            var converters = _converters.Where(converter =>
            {
                var version = converter.GetVersion(jsonSettings);
                return version == null || converter.TargetVersion > version;
            }).OrderBy(converter => converter.TargetVersion).ToList();
            if (converters.Count == 0)
                return null;

            var json = jsonSettings;
            foreach (var converter in converters)
            {
                var error = converter.Convert(json, out json, logManager);
                if (error != null)
                {
                    convertedJsonSettings = null;
                    return $"Conversion to version {converter.TargetVersion} failed: {error}";
                }
            }

            try
            {
                var jObject = Json.LoadFromJsonString<JObject>(json);
                jObject[VersionProperty] = converters[converters.Count - 1].TargetVersion.ToString();
                convertedJsonSettings = jObject.ToString();
            }
            catch (Exception exception)
            {
                convertedJsonSettings = null;
                return "Converted settings are not a JSON object: " + exception.Message;
            }
            return null;
        }
    }
}
