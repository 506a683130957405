using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using MicroscopeCommon.Services.SettingsConverter;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Utilities;

namespace TimeLapseController.Services.SettingsConverters;

public class AcquisitionSettingsConverterV2_2_0_0 : IUserSettingsConverter
{
    private const string ChannelsProperty = "Channels";
    private const string ChannelPresetsProperty = "ChannelPresets";
    private const string PhotomanipulationProperty = "Photomanipulation";
    private const string PhotomanipulationNameProperty = "Name";
    private const string TimeIntervalMinProperty = "TimeIntervalMin";
    private const string TimeIntervalSecProperty = "TimeIntervalSec";
    private const string TimeIntervalProperty = "TimeInterval";
    private const string IlluminationOldProperty = "IlluminationSetting";
    private const string IlluminationNewProperty = "Illumination";
    private const string SettingsProfilesOldProperty = "Settings";
    private const string SettingsProfilesNewProperty = "SettingsProfiles";
    private const string ExposureOldProperty = "ExposureSetting";
    private const string ExposureNewProperty = "Exposure";
    private const string IlluminationFilterOldProperty = "IlluminationFilterSetting";
    private const string IlluminationFilterNewProperty = "IlluminationFilter";
    private const string PositionsProperty = "Positions";
    private const string TimePointProperty = "TimePoint";
    private const string TimePointsProperty = "TimePoints";
    private const string ZStackEnabledProperty = "ZStackEnabled";
    private const string ZStackOldProperty = "ZStackName";
    private const string ZStackNewProperty = "ZStack";

    public Version TargetVersion => new Version(2, 2, 0, 0);

    /// <summary>
    /// The return value is the error message or null, and convertedJsonSettings is set only when
    /// conversion succeeds.
    /// </summary>
    public string? Convert(string jsonSettings, out string? convertedJsonSettings, ILogManager? logManager)
    {
        convertedJsonSettings = null;
        try
        {
            var jsonObject = Json.LoadFromJsonString<JsonObject>(jsonSettings);

            // Both parts are required; if one is missing, the null-forgiving access throws and the
            // catch block reports the failure. For example, 2 minutes and 30.5 seconds give a
            // TimeInterval of 150.5.
            var timeIntervalMin = jsonObject[TimeIntervalMinProperty]!.GetValue<int>();
            var timeIntervalSec = jsonObject[TimeIntervalSecProperty]!.GetValue<double>();
            var timeInterval = timeIntervalMin * 60 + timeIntervalSec;

            jsonObject[TimeIntervalProperty] = timeInterval;
            jsonObject.Remove(TimeIntervalMinProperty);
            jsonObject.Remove(TimeIntervalSecProperty);

            // Convert Settings to SettingsProfiles
            jsonObject[SettingsProfilesNewProperty] = jsonObject[SettingsProfilesOldProperty]!.DeepClone();
            // The node is deep-cloned before the move because a System.Text.Json node can belong
            // to only one parent.
            jsonObject.Remove(SettingsProfilesOldProperty);

            // Each settings profile is converted in place, including its channels.
            foreach (var settingsProfile in (JsonArray)jsonObject[SettingsProfilesNewProperty]!)
            {
                ConvertSettingsProfile(settingsProfile!.AsObject());
            }

            // Convert channel presets
            foreach (var channel in (JsonArray)jsonObject[ChannelPresetsProperty]!)
            {
                // ChannelPresets must be present, because the cast is applied to a non-null node.
                ConvertChannel(channel!.AsObject());
            }

            // Convert photomanipulation
            if (jsonObject[PhotomanipulationProperty] != null)
            {
                var photomanipulation = jsonObject[PhotomanipulationProperty]!.AsObject();
                ConvertPhotomanipulation(photomanipulation);
            }

            convertedJsonSettings = JsonSerializer.Serialize(jsonObject, Json.DefaultJsonOptions);
        }
        catch (Exception ex)
        {
            logManager?.Error($"Error converting acquisition settings to version 2.2.0.0", ex);
            return ex.Message;
        }

        return null;
    }

    /// <summary>
    /// ZStackEnabled is required. When it is false, ZStackName is dropped, so no ZStack is written.
    /// When it is true and ZStackName is present, that value moves to ZStack. Positions are removed
    /// from every profile, and each of the profile's channels is renamed.
    /// </summary>
    private void ConvertSettingsProfile(JsonObject settingsProfile)
    {
        var hasZStack = settingsProfile[ZStackEnabledProperty]!.GetValue<bool>();
        if (!hasZStack)
        {
            settingsProfile.Remove(ZStackOldProperty);
        }

        settingsProfile.Remove(ZStackEnabledProperty);
        if (settingsProfile[ZStackOldProperty] != null)
        {
            settingsProfile[ZStackNewProperty] = settingsProfile[ZStackOldProperty]!.DeepClone();
            settingsProfile.Remove(ZStackOldProperty);
        }

        settingsProfile.Remove(PositionsProperty);

        foreach (var channel in (JsonArray)settingsProfile[ChannelsProperty]!)
        {
            ConvertChannel(channel!.AsObject());
        }
    }

    /// <summary>
    /// Renames only the properties that are present, so absent ones stay absent.
    /// </summary>
    private void ConvertChannel(JsonObject channel)
    {
        if (channel[IlluminationOldProperty] != null)
        {
            channel[IlluminationNewProperty] = channel[IlluminationOldProperty]!.DeepClone();
            channel.Remove(IlluminationOldProperty);
        }

        if (channel[ExposureOldProperty] != null)
        {
            channel[ExposureNewProperty] = channel[ExposureOldProperty]!.DeepClone();
            channel.Remove(ExposureOldProperty);
        }
    }

    /// <summary>
    /// Drops Name and renames the illumination properties. A single Positions value is wrapped in a
    /// one-element array. A non-zero TimePoint becomes a one-element TimePoints array, so 5 gives
    /// [5], while 0 yields no TimePoints; TimePoint is removed in both cases. A non-integer
    /// TimePoint throws and is reported by Convert.
    /// </summary>
    private void ConvertPhotomanipulation(JsonObject photomanipulation)
    {
        photomanipulation.Remove(PhotomanipulationNameProperty);

        if (photomanipulation[IlluminationOldProperty] != null)
        {
            photomanipulation[IlluminationNewProperty] = photomanipulation[IlluminationOldProperty]!.DeepClone();
            photomanipulation.Remove(IlluminationOldProperty);
        }

        if (photomanipulation[IlluminationFilterOldProperty] != null)
        {
            photomanipulation[IlluminationFilterNewProperty] = photomanipulation[IlluminationFilterOldProperty]!.DeepClone();
            photomanipulation.Remove(IlluminationFilterOldProperty);
        }

        if (photomanipulation[PositionsProperty] != null)
        {
            photomanipulation[PositionsProperty] = new JsonArray(photomanipulation[PositionsProperty]!.DeepClone());
        }

        if (photomanipulation[TimePointProperty] != null)
        {
            if (photomanipulation[TimePointProperty]!.GetValue<int>() != 0)
            {
                photomanipulation[TimePointsProperty] = new JsonArray(photomanipulation[TimePointProperty]!.DeepClone());
            }

            photomanipulation.Remove(TimePointProperty);
        }
    }

    public Version? GetVersion(string jsonSettings)
    {
        var converter = new UserSettingsListConverterV2_2_0_0();
        return converter.GetVersion(jsonSettings);
    }
}
