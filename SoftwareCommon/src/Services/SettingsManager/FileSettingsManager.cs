using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Settings;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Utilities;

namespace SoftwareCommon.Services.SettingsManager
{
    /// <summary>
    /// Loads and saves settings as JSON files (serializer chosen per type, see <see cref="Json"/>). User settings
    /// and lists are saved with a "Version"; lists as {"Items":[...],"Version":"..."}. With ignoreMissingSettings,
    /// an absent file is no error and missing required members keep their constructor values.
    /// </summary>
    public class FileSettingsManager : ISettingsManager
    {
        private const string ItemsProperty = "Items";

        /// <summary>
        /// The version stamped on saved user settings: the program's version, but at least 3.0.0.0, the highest
        /// converter target in use, so that saved files are never converted again.
        /// </summary>
        public static Version SettingsVersion { get; } = Max(Assembly.GetEntryAssembly()?.GetName().Version, new Version(3, 0, 0, 0));

        public FileSettingsManager()
        {
        }

        /// <summary>
        /// An absent file ignored gives a new T (default when T has no parameterless constructor).
        /// </summary>
        public string LoadSettings<T>(string settingsFile, out T settings, bool ignoreMissingSettings = false)
            where T : ISettings
        {
            return Load(settingsFile, null, ignoreMissingSettings, out settings);
        }

        /// <summary>
        /// flag is accepted for compatibility and has no effect.
        /// </summary>
        public string SaveSettings<T>(string settingsFile, T settings, bool flag = false)
            where T : ISettings
        {
            try
            {
                string json;
                if (settings is IUserSettingsList<UserSettingsItem> list)
                {
                    var items = list.GetItems().Cast<object>().ToList();
                    var itemType = (list as IUserSettingsListContent)?.ItemType ?? typeof(UserSettingsItem);
                    json = Json.Serialize(new Dictionary<string, object>
                    {
                        [ItemsProperty] = items,
                        ["Version"] = SettingsVersion.ToString(),
                    }, itemType);
                }
                else
                {
                    var version = settings is IUserSettings ? SettingsVersion.ToString() : null;
                    lock ((settings as IAdvancedModifiable)?.ObjectLock ?? new object())
                        json = Json.Serialize(settings, settings.GetType(), version);
                }
                var directory = Path.GetDirectoryName(Path.GetFullPath(settingsFile));
                Directory.CreateDirectory(directory);
                File.WriteAllText(settingsFile, json);
                return null;
            }
            catch (Exception exception)
            {
                return $"Could not save settings file '{settingsFile}'. {exception.Message}";
            }
        }

        /// <summary>
        /// The text first goes through the conversion manager, if given.
        /// </summary>
        public string LoadUserSettings<T>(string settingsFile, out T settings,
                                          UserSettingsConversionManager conversionManager = null,
                                          bool ignoreMissingSettings = false)
            where T : IUserSettings
        {
            return Load(settingsFile, conversionManager, ignoreMissingSettings, out settings);
        }

        /// <summary>
        /// Fills the given list, which keeps its prefix, initializer and owner; the items get the list as parent and
        /// owner. A bare array (before 2.2) is read as the items, after the conversion manager if given. An absent
        /// file ignored leaves the list as it is.
        /// </summary>
        public string LoadUserSettingsList<T>(string settingsFile, IUserSettingsList<T> userSettingsList,
                                              UserSettingsConversionManager conversionManager = null,
                                              bool ignoreMissingSettings = false)
            where T : UserSettingsItem
        {
            if (!(userSettingsList is IUserSettingsListContent content))
                return $"Settings list of type '{userSettingsList?.GetType().Name}' cannot be loaded.";
            var error = ReadText(settingsFile, conversionManager, ignoreMissingSettings, out var text);
            if (error != null || text == null)
                return error;
            try
            {
                var node = JsonNode.Parse(text, null, new System.Text.Json.JsonDocumentOptions
                {
                    CommentHandling = System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true,
                });
                var itemsNode = node is JsonArray ? node : node?[ItemsProperty];
                if (!(itemsNode is JsonArray))
                    return $"Settings file '{settingsFile}' is not valid. It has no '{ItemsProperty}' array.";
                var listType = typeof(List<>).MakeGenericType(content.ItemType);
                var items = (IEnumerable)Json.Deserialize(itemsNode.ToJsonString(), listType, !ignoreMissingSettings);
                if (items.Cast<object>().Any(item => item == null))
                    return $"Settings file '{settingsFile}' is not valid. It has an empty item.";
                content.ReplaceItems(items.Cast<UserSettingsItem>());
                return null;
            }
            catch (Exception exception)
            {
                return $"Settings file '{settingsFile}' is not valid. {exception.Message}";
            }
        }

        private static string Load<T>(string settingsFile, UserSettingsConversionManager conversionManager,
                                      bool ignoreMissingSettings, out T settings)
        {
            settings = default;
            var error = ReadText(settingsFile, conversionManager, ignoreMissingSettings, out var text);
            if (error != null)
                return error;
            if (text == null)
            {
                if (typeof(T).GetConstructor(Type.EmptyTypes) != null)
                    settings = Activator.CreateInstance<T>();
                return null;
            }
            try
            {
                settings = (T)Json.Deserialize(text, typeof(T), !ignoreMissingSettings);
                return settings == null ? $"Settings file '{settingsFile}' holds no settings." : null;
            }
            catch (Exception exception)
            {
                return $"Settings file '{settingsFile}' is not valid. {exception.Message}";
            }
        }

        /// <summary>
        /// The (converted) text, or null text without error for an absent file that may be ignored.
        /// </summary>
        private static string ReadText(string settingsFile, UserSettingsConversionManager conversionManager,
                                       bool ignoreMissingSettings, out string text)
        {
            text = null;
            if (!File.Exists(settingsFile))
                return ignoreMissingSettings ? null : $"Settings file '{settingsFile}' does not exist.";
            try
            {
                text = File.ReadAllText(settingsFile);
            }
            catch (Exception exception)
            {
                return $"Could not read settings file '{settingsFile}'. {exception.Message}";
            }
            if (conversionManager == null)
                return null;
            var error = conversionManager.Convert(text, out text);
            return error == null ? null : $"Could not convert settings file '{settingsFile}'. {error}";
        }

        private static Version Max(Version a, Version b)
        {
            return a != null && a > b ? a : b;
        }
    }
}
