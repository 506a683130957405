using System;
using SoftwareCommon.Services.LogManager;

namespace SoftwareCommon.Services.SettingsConverter
{
    /// <summary>
    /// Converts the JSON text of one user-settings file to <see cref="TargetVersion"/>. Implementers write one of
    /// the two Convert forms; each form calls the other by default.
    /// </summary>
    public interface IUserSettingsConverter
    {
        Version TargetVersion { get; }

        /// <summary>The version of the text, or null when it has none (older than every converter).</summary>
        Version GetVersion(string jsonSettings);

        string Convert(string jsonSettings, out string convertedJsonSettings)
            => Convert(jsonSettings, out convertedJsonSettings, null);

        string Convert(string jsonSettings, out string convertedJsonSettings, ILogManager logManager)
            => Convert(jsonSettings, out convertedJsonSettings);
    }

    /// <summary>
    /// Converts a whole settings directory to <see cref="TargetVersion"/>.
    /// </summary>
    public interface ISettingsConverter
    {
        Version TargetVersion { get; }

        Version GetVersion(string settingsDirectory);

        string Convert(string settingsDirectory);
    }
}
