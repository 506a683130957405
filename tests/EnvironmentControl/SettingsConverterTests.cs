/*
 * Each test gets a new temporary directory, filled by the constructor with application settings in
 * the older layout, gas settings and both learned-integral files, plus a conversion manager that
 * holds only SettingsConverterV2_2_0_0. xUnit creates a new instance for every test and then calls
 * Dispose, so tests never share files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EnvironmentControl.Services.SettingsConverter;
using Newtonsoft.Json.Linq;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Utilities;
using Xunit;

namespace MicroscopeTests
{
    /// <summary>
    /// SettingsConverterV2_2_0_0 on settings written before version 2.2.0.0, run as App runs it.
    /// </summary>
    public class EnvironmentSettingsConverterTests : IDisposable
    {
        /// <summary>
        /// The user-settings files that must each receive the version after conversion.
        /// </summary>
        private static readonly string[] UserSettingsFiles = { "GasSettings.json", "PID_EIntegralsCO2.json", "PID_EIntegralsO2.json" };

        private readonly string _directory = Path.Combine(Path.GetTempPath(), "EnvironmentConverter_" + Guid.NewGuid().ToString("N"));

        private readonly SettingsConversionManager _conversionManager = new SettingsConversionManager(
            new List<ISettingsConverter> { new SettingsConverterV2_2_0_0() }.AsReadOnly());

        public EnvironmentSettingsConverterTests()
        {
            Directory.CreateDirectory(_directory);
            // The application settings have RegExO2 but no RegExCO2 and no Version.
            File.WriteAllText(Path.Combine(_directory, "ApplicationSettings.json"),
                @"{ ""DriverCO2Sensor"": ""GasSensorDriverSNC1"", ""RequestCO2"": ""Z"", ""FactorCO2"": 100, ""COMCO2"": ""COM3"",
                    ""DriverO2Sensor"": ""GasSensorDriverSNO1"", ""RequestO2"": ""%"", ""RegExO2"": ""O (?<O2Conc>[0-9]+)"", ""FactorO2"": 1,
                    ""DriverGasValveBlock"": ""GasValveBlockDriverGVB1"" }");
            File.WriteAllText(Path.Combine(_directory, "GasSettings.json"),
                @"{ ""SetCO2"": 5.0, ""SetO2"": 20.0, ""ControlCO2"": true, ""ControlO2"": false }");
            File.WriteAllText(Path.Combine(_directory, "PID_EIntegralsCO2.json"), @"{ ""EIntegrals"": { ""CO2_5.0"": -3.5 } }");
            File.WriteAllText(Path.Combine(_directory, "PID_EIntegralsO2.json"), @"{ ""EIntegrals"": {} }");
        }

        public void Dispose()
        {
            Directory.Delete(_directory, true);
        }

        [Fact]
        public void OldSettingsGetTheMissingPatternAndTheVersion()
        {
            // The files must count as old before converting, or the test would prove nothing.
            Assert.True(_conversionManager.NeedConversion(_directory));

            // Null means the conversion succeeded.
            Assert.Null(_conversionManager.Convert(_directory));

            var applicationSettings = Json.LoadFromJsonFile<JObject>(Path.Combine(_directory, "ApplicationSettings.json"));
            Assert.Equal("Z (?<CO2Conc>[0-9]+)", (string)applicationSettings["RegExCO2"]);
            Assert.Equal("O (?<O2Conc>[0-9]+)", (string)applicationSettings["RegExO2"]);
            Assert.Equal("COM3", (string)applicationSettings["COMCO2"]);
            Assert.Equal("2.2.0.0", (string)applicationSettings["Version"]);
            foreach (var file in UserSettingsFiles)
            {
                Assert.Equal("2.2.0.0", (string)Json.LoadFromJsonFile<JObject>(Path.Combine(_directory, file))["Version"]);
            }
            // The learned integral for key CO2_5.0 must survive the conversion unchanged.
            Assert.Equal(-3.5, (double)Json.LoadFromJsonFile<JObject>(Path.Combine(_directory, "PID_EIntegralsCO2.json"))["EIntegrals"]["CO2_5.0"]);
            Assert.Equal(new Version(2, 2, 0, 0), new SettingsConverterV2_2_0_0().GetVersion(_directory));
            // Once the version has been written, a second conversion is not needed.
            Assert.False(_conversionManager.NeedConversion(_directory));
        }

        [Fact]
        public void MissingUserSettingsFileFailsTheConversion()
        {
            // With one of the three user files gone, the conversion must report an error.
            File.Delete(Path.Combine(_directory, "PID_EIntegralsO2.json"));

            Assert.NotNull(_conversionManager.Convert(_directory));
        }
    }
}
