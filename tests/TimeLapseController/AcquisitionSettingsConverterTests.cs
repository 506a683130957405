using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MicroscopeCommon.Models;
using Newtonsoft.Json.Linq;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Services.SettingsManager;
using TimeLapseController.Models.Settings;
using TimeLapseController.Services.SettingsConverters;
using Xunit;

namespace MicroscopeTests
{
    /// <summary>
    /// The acquisition settings converters on files of older versions: 2.2.0.0 as MicroscopeControl's
    /// settings conversion runs it, then 3.0.0 as the time-lapse controller loads the file.
    /// </summary>
    public class AcquisitionSettingsConverterTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format has no hyphens and is unique per instance, so no two tests share
        /// a file.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), "TLAPSE_AcquisitionSettings_" + Guid.NewGuid().ToString("N") + ".json");

        public void Dispose()
        {
            // File.Delete does not throw for a missing file, so the second test, which never
            // writes it, still disposes cleanly.
            File.Delete(_file);
        }

        [Fact]
        public void OldSettingsAreConvertedAndLoad()
        {
            // Old layout: the interval is split into minutes and seconds, profiles sit under
            // "Settings", the z-stack is a flag plus a name, positions are a single string, and
            // device references end in "Setting".
            const string oldSettings = @"{
              ""TimeIntervalMin"": 2, ""TimeIntervalSec"": 7.5, ""Repetitions"": 3, ""ExperimentName"": ""Embryo"",
              ""DeviceSettings"": [ { ""Name"": ""ILFW"", ""Settings"": ""Open"" } ],
              ""Settings"": [
                { ""Name"": ""Stacked"", ""Enabled"": true, ""ZStackEnabled"": true, ""ZStackName"": ""Deep"", ""Positions"": ""P1"",
                  ""Views"": ""View1and2"", ""DeviceSettings"": [],
                  ""Channels"": [ { ""Name"": ""GFP"", ""Enabled"": true, ""AcquireNthTimePoint"": 2, ""Color"": ""Green"",
                                   ""IlluminationSetting"": ""488"", ""ExposureSetting"": ""Short"", ""Camera"": 0, ""DeviceSettings"": [] } ] },
                { ""Name"": ""Flat"", ""Enabled"": false, ""ZStackEnabled"": false, ""ZStackName"": ""Deep"", ""Views"": ""View1"",
                  ""DeviceSettings"": [], ""Channels"": [] }
              ],
              ""ChannelPresets"": [ { ""Name"": ""RFP"", ""Enabled"": true, ""Color"": ""Red"", ""IlluminationSetting"": ""561"",
                                     ""ExposureSetting"": ""Long"", ""DeviceSettings"": [] } ],
              ""Photomanipulation"": { ""Name"": ""Bleach"", ""Enabled"": true, ""IlluminationInternal"": true, ""IlluminationSetting"": ""405"",
                                      ""IlluminationFilterSetting"": ""UV"", ""IlluminationIntensityExternal"": 0, ""Positions"": ""P2"", ""TimePoint"": 2 }
            }";

            // A null result marks success. The converted JSON comes back through the out
            // parameter.
            Assert.Null(new AcquisitionSettingsConverterV2_2_0_0().Convert(oldSettings, out var converted, null));
            var json = JObject.Parse(converted);
            // 127.5 = 2 min × 60 + 7.5 s, merged into one TimeInterval.
            Assert.Equal(127.5, (double)json["TimeInterval"]);
            Assert.Null(json["TimeIntervalMin"]);
            // The old keys are gone. The profiles now live under SettingsProfiles, and the first
            // profile's "P1" position string was dropped.
            Assert.Null(json["Settings"]);
            Assert.Null(json["SettingsProfiles"][0]["Positions"]);
            // The second profile has ZStackEnabled false, so it gets no ZStack even though "Deep"
            // was named.
            Assert.Null(json["SettingsProfiles"][1]["ZStack"]);
            Assert.Null(json["Photomanipulation"]["Name"]);

            // The 3.0.0 conversion runs when the controller loads the file.
            File.WriteAllText(_file, converted);
            var conversionManager = new UserSettingsConversionManager(
                new List<IUserSettingsConverter> { new AcquisitionSettingsConverterV3_0_0() }.AsReadOnly());
            // Load runs the 3.0.0 conversion and then deserialises; null again means success.
            Assert.Null(new FileSettingsManager().LoadUserSettings(_file, out AcquisitionUserSettings settings, conversionManager));

            Assert.Equal(127.5, settings.TimeInterval);
            Assert.Equal("Embryo", settings.ExperimentName);
            Assert.Equal("Open", settings.DeviceSettings.Single(d => d.Name == "ILFW").Settings);
            var profile = settings.SettingsProfiles[0];
            Assert.Equal("Deep", profile.ZStack);
            // Dropping the "P1" string leaves the profile set to all positions.
            Assert.True(profile.PositionsAll);
            // The 3.0.0 step rewrites "View1and2" to the enum spelling View1And2.
            Assert.Equal(ViewOptions.View1And2, profile.Views);
            var channel = profile.Channels.Single();
            // IlluminationSetting and ExposureSetting end up as Illumination and Exposure, while
            // AcquireNthTimePoint is kept as it was.
            Assert.Equal(("488", "Short", 2), (channel.Illumination, channel.Exposure, channel.AcquireNthTimePoint));
            Assert.Null(settings.SettingsProfiles[1].ZStack);
            Assert.Equal("561", settings.ChannelPresets.Single().Illumination);
            var photomanipulation = settings.Photomanipulation;
            Assert.Equal(("405", "UV"), (photomanipulation.Illumination, photomanipulation.IlluminationFilter));
            // The single Positions string and TimePoint number become one-element arrays.
            Assert.Equal(new[] { "P2" }, photomanipulation.Positions);
            Assert.Equal(new[] { 2 }, photomanipulation.TimePoints);
            Assert.True(photomanipulation.Enabled);
        }

        [Fact]
        public void DisabledPhotomanipulationBecomesEmptyAndViewsAreRenamedWithoutIt()
        {
            var converter = new AcquisitionSettingsConverterV3_0_0();

            // Photomanipulation is disabled here but still carries positions, time points and an
            // interval.
            Assert.Null(converter.Convert(@"{ ""SettingsProfiles"": [ { ""Name"": ""A"", ""Views"": ""View1and2"" } ],
                ""Photomanipulation"": { ""Enabled"": false, ""Positions"": [ ""P1"" ], ""TimePoints"": [ 2 ], ""AcquireNthTimePoint"": 3 } }",
                out var converted, null));
            var photomanipulation = JObject.Parse(converted)["Photomanipulation"];
            // A disabled block is emptied: positions and time points become empty arrays, and
            // AcquireNthTimePoint stays present as JSON null rather than absent.
            Assert.Empty(photomanipulation["Positions"]);
            Assert.Empty(photomanipulation["TimePoints"]);
            Assert.Equal(JTokenType.Null, photomanipulation["AcquireNthTimePoint"].Type);
            // The Enabled key itself is removed.
            Assert.Null(photomanipulation["Enabled"]);

            // Without any Photomanipulation object the view name is still rewritten, so that step
            // does not depend on the block being present.
            Assert.Null(converter.Convert(@"{ ""SettingsProfiles"": [ { ""Name"": ""A"", ""Views"": ""View1and2"" } ] }", out converted, null));
            Assert.Equal("View1And2", (string)JObject.Parse(converted)["SettingsProfiles"][0]["Views"]);
        }
    }
}
