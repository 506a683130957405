using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using MicroscopeCommon.Services.SettingsConverter;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Utilities;

namespace TimeLapseController.Services.SettingsConverters;

public class AcquisitionSettingsConverterV3_0_0 : IUserSettingsConverter
{
    public Version TargetVersion => new Version(3, 0, 0);

    public string? Convert(string jsonSettings, out string? convertedJsonSettings, ILogManager? logManager)
    {
        convertedJsonSettings = null;
        try
        {
            var jsonObject = Json.LoadFromJsonString<JsonObject>(jsonSettings);

            foreach (var settingsProfile in jsonObject["SettingsProfiles"]!.AsArray())
            {
                // A missing Views property yields null through the null-conditional operator, so
                // that profile is left unchanged.
                if (settingsProfile!["Views"]?.GetValue<string?>() == "View1and2")
                {
                    settingsProfile["Views"] = "View1And2";
                }
            }

            var photomanipulation = jsonObject["Photomanipulation"];
            if (photomanipulation == null)
            {
                // Without photomanipulation, only the renamed views are written.
                convertedJsonSettings = JsonSerializer.Serialize(jsonObject, Json.DefaultJsonOptions);
                return null;
            }

            // Enabled is required whenever Photomanipulation exists; if it is absent, the
            // resulting exception is reported through the catch block.
            if (!photomanipulation["Enabled"]!.GetValue<bool>())
            {
                // Written as empty lists, so a disabled block carries no positions or time points.
                photomanipulation["Positions"] = JsonValue.Create(new List<string>());
                photomanipulation["TimePoints"] = JsonValue.Create(new List<string>());
                photomanipulation["AcquireNthTimePoint"] = null;
            }

            photomanipulation.AsObject().Remove("Enabled");

            convertedJsonSettings = JsonSerializer.Serialize(jsonObject, Json.DefaultJsonOptions);
        }
        catch (Exception ex)
        {
            logManager?.Error($"Error converting acquisition settings to version 3.0.0", ex);
            return ex.Message;
        }

        return null;
    }

    public Version? GetVersion(string jsonSettings)
    {
        var converter = new UserSettingsListConverterV2_2_0_0();
        return converter.GetVersion(jsonSettings);
    }
}
