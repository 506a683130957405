using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using Stj = System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Settings.UserSettings;

namespace SoftwareCommon.Utilities
{
    /// <summary>
    /// JSON files and texts. Types whose members carry System.Text.Json attributes or C# required members, or that
    /// come from the TimeLapseController assembly, go through System.Text.Json; JsonNode types are parsed by it;
    /// everything else goes through Newtonsoft ([JsonRequired] enforced, [DefaultValue] populated, dictionary
    /// values as CLR primitives).
    /// </summary>
    public static class Json
    {
        private static readonly ConcurrentDictionary<Type, bool> SystemTextJsonTypes = new ConcurrentDictionary<Type, bool>();

        private static readonly JsonSerializerSettings StrictSettings = CreateSettings(true);
        private static readonly JsonSerializerSettings LenientSettings = CreateSettings(false);
        private static readonly Stj.JsonSerializerOptions LenientJsonOptions = CreateOptions(false);

        /// <summary>
        /// System.Text.Json options of the settings files: indented, readable escaping, case-insensitive reading.
        /// </summary>
        public static Stj.JsonSerializerOptions DefaultJsonOptions { get; } = CreateOptions(true);

        /// <summary>
        /// Reads one top-level property of a JSON file as a string.
        /// </summary>
        public static string TryGetProperty(string file, string property, out string value)
        {
            value = null;
            try
            {
                var jObject = file.LoadFromJsonFile<JObject>();
                if (!jObject.TryGetValue(property, out var token))
                    return $"Property '{property}' does not exist in '{file}'.";
                value = (string)token;
                return null;
            }
            catch (Exception exception)
            {
                return exception.Message;
            }
        }

        /// <summary>
        /// Throws when the text is not valid JSON for T.
        /// </summary>
        public static T LoadFromJsonString<T>(string json)
        {
            return (T)Deserialize(json, typeof(T), true);
        }

        public static T LoadFromJsonFile<T>(this string file)
        {
            return LoadFromJsonString<T>(File.ReadAllText(file));
        }

        /// <summary>
        /// Returns an error message, or null when the file holds valid JSON for T.
        /// </summary>
        public static string TryLoadFromJsonFile<T>(this string file, out T value)
        {
            value = default;
            try
            {
                value = file.LoadFromJsonFile<T>();
                return null;
            }
            catch (Exception exception)
            {
                return exception.Message;
            }
        }

        /// <summary>
        /// Returns an error message, or null when the text is valid JSON for the type (unknown members ignored).
        /// </summary>
        public static string TryLoadFromJsonString(string json, Type type, out object value)
        {
            value = null;
            try
            {
                value = Deserialize(json, type, true);
                return null;
            }
            catch (Exception exception)
            {
                return exception.Message;
            }
        }

        public static void SaveToJsonFile<T>(this string file, T obj)
        {
            File.WriteAllText(file, Serialize(obj, obj?.GetType() ?? typeof(T)));
        }

        /// <summary>
        /// Sets one top-level property of a JSON object file, keeping the others.
        /// </summary>
        public static void SetProperty(this string file, string property, object value)
        {
            var jObject = file.LoadFromJsonFile<JObject>();
            jObject[property] = value == null ? JValue.CreateNull() : JToken.FromObject(value, JsonSerializer.Create(StrictSettings));
            File.WriteAllText(file, jObject.ToString());
        }

        /// <summary>
        /// Deserializes with the serializer of the type; lenient reading tolerates missing required members,
        /// which keep their constructor values.
        /// </summary>
        internal static object Deserialize(string json, Type type, bool strict)
        {
            if (typeof(JsonNode).IsAssignableFrom(type))
            {
                var node = JsonNode.Parse(json, null, new Stj.JsonDocumentOptions { CommentHandling = Stj.JsonCommentHandling.Skip, AllowTrailingCommas = true });
                if (node != null && !type.IsInstanceOfType(node))
                    throw new InvalidCastException($"The JSON is not a {type.Name}.");
                return node;
            }
            if (UsesSystemTextJson(type))
                return Stj.JsonSerializer.Deserialize(json, type, strict ? DefaultJsonOptions : LenientJsonOptions);
            return JsonConvert.DeserializeObject(json, type, strict ? StrictSettings : LenientSettings);
        }

        /// <summary>
        /// Indented JSON, with the "Version" property added to an object when version is not null.
        /// </summary>
        internal static string Serialize(object value, Type type, string version = null)
        {
            if (value is JsonNode || UsesSystemTextJson(type))
            {
                var node = Stj.JsonSerializer.SerializeToNode(value, value?.GetType() ?? type, DefaultJsonOptions);
                if (version != null)
                    node.AsObject()["Version"] = version;
                return node?.ToJsonString(DefaultJsonOptions) ?? "null";
            }
            var token = value == null ? JValue.CreateNull() : JToken.FromObject(value, JsonSerializer.Create(StrictSettings));
            if (version != null)
                ((JObject)token)["Version"] = version;
            return token.ToString();
        }

        internal static bool UsesSystemTextJson(Type type)
        {
            return SystemTextJsonTypes.GetOrAdd(type, t =>
                t.Assembly.GetName().Name == "TimeLapseController"
                || (t.HasElementType && UsesSystemTextJson(t.GetElementType()))
                || (t.IsGenericType && t.GetGenericArguments().Any(UsesSystemTextJson))
                || HasSystemTextJsonMembers(t));
        }

        private static bool HasSystemTextJsonMembers(Type type)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
            for (var t = type; t != null && t.Assembly != typeof(Json).Assembly && t.Assembly != typeof(object).Assembly; t = t.BaseType)
            {
                if (t.IsDefined(typeof(RequiredMemberAttribute), false) || HasSystemTextJsonAttribute(t)
                    || t.GetMembers(flags).Any(HasSystemTextJsonAttribute))
                    return true;
            }
            return false;
        }

        private static bool HasSystemTextJsonAttribute(MemberInfo member)
        {
            return member.GetCustomAttributesData().Any(a => a.AttributeType.Namespace == "System.Text.Json.Serialization");
        }

        /// <summary>
        /// ModifiableObject's lock and version and an item's parent are run-time state, not settings.
        /// </summary>
        private static bool IsRuntimeMember(MemberInfo member)
        {
            return member != null && (member.DeclaringType == typeof(ModifiableObject)
                                      || (member.DeclaringType == typeof(UserSettingsItem) && member.Name == nameof(UserSettingsItem.Parent)));
        }

        private static JsonSerializerSettings CreateSettings(bool strict)
        {
            return new JsonSerializerSettings
            {
                ContractResolver = new SettingsContractResolver(strict),
                DefaultValueHandling = DefaultValueHandling.Populate,
                DateParseHandling = DateParseHandling.None,
                Formatting = Formatting.Indented,
            };
        }

        private static Stj.JsonSerializerOptions CreateOptions(bool strict)
        {
            var resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(typeInfo =>
            {
                if (typeInfo.Kind != JsonTypeInfoKind.Object)
                    return;
                for (var i = typeInfo.Properties.Count - 1; i >= 0; i--)
                {
                    if (IsRuntimeMember(typeInfo.Properties[i].AttributeProvider as MemberInfo))
                        typeInfo.Properties.RemoveAt(i);
                    else if (!strict)
                        typeInfo.Properties[i].IsRequired = false;
                }
            });
            return new Stj.JsonSerializerOptions
            {
                TypeInfoResolver = resolver,
                WriteIndented = true,
                PropertyNameCaseInsensitive = true,
                ReadCommentHandling = Stj.JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            };
        }

        /// <summary>
        /// Leaves out run-time members; a missing member takes its [DefaultValue] if it has one, else keeps the
        /// value the constructor gave it; when not strict, required members may be missing.
        /// </summary>
        private class SettingsContractResolver : DefaultContractResolver
        {
            private readonly bool _strict;

            public SettingsContractResolver(bool strict)
            {
                _strict = strict;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                if (IsRuntimeMember(member))
                    property.Ignored = true;
                if (!member.IsDefined(typeof(DefaultValueAttribute), true))
                    property.DefaultValueHandling ??= DefaultValueHandling.Include;
                if (!_strict)
                    property.Required = Required.Default;
                return property;
            }
        }
    }
}
