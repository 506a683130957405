using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace SoftwareCommon.Services.SettingsConverter
{
    /// <summary>
    /// Brings a settings directory up to date with a set of <see cref="ISettingsConverter"/>s.
    /// </summary>
    public class SettingsConversionManager
    {
        private readonly ReadOnlyCollection<ISettingsConverter> _converters;

        public SettingsConversionManager(ReadOnlyCollection<ISettingsConverter> converters)
        {
            _converters = converters;
        }

        /// <summary>
        /// True when a converter targets a version above the directory's (a directory without version is oldest).
        /// </summary>
        public bool NeedConversion(string settingsDirectory)
        {
            return _converters.Any(converter => IsNeeded(converter, settingsDirectory));
        }

        /// <summary>
        /// Applies, in ascending target version, each converter above the directory's current version; stops at
        /// the first error and returns it, or null.
        /// </summary>
        public string Convert(string settingsDirectory)
        {
            foreach (var converter in _converters.OrderBy(converter => converter.TargetVersion))
            {
                if (!IsNeeded(converter, settingsDirectory))
                    continue;
                var error = converter.Convert(settingsDirectory);
                if (error != null)
                    return error;
            }
            return null;
        }

        private static bool IsNeeded(ISettingsConverter converter, string settingsDirectory)
        {
            var version = converter.GetVersion(settingsDirectory);
            return version == null || converter.TargetVersion > version;
        }
    }
}
