using System;
using SoftwareCommon.Models.Core;

namespace SoftwareCommon.Models.Settings.UserSettings
{
    /// <summary>
    /// Marker of settings that belong to a user; the settings manager stamps their files with a "Version".
    /// </summary>
    public interface IUserSettings : ISettings
    {
    }

    /// <summary>
    /// Base of a user's single settings object (not a list).
    /// </summary>
    public abstract class BaseUserSettings : ModifiableObject, IUserSettings, ICloneable
    {
        protected BaseUserSettings()
        {
        }

        /// <summary>
        /// A deep copy that keeps ModifiedVersion, so a fresh copy compares as unchanged.
        /// </summary>
        public abstract object Clone();
    }
}
