/*
 * Builds a settings copy in the older layout, then starts the program over it with the command
 * server and checks that the conversion runs on start. MakeOldLayout rewrites the copy before the
 * start. The test then checks the converted component list and files, pings the server, stops the
 * program, and checks that the port is closed. The class shares the command server collection
 * because the server always uses the same local port.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MicroscopeTests
{
    /// <summary>
    /// MicroscopeControl's settings conversion (2.2.0.0, then 2.2.1.0) over settings of the older layout, made here
    /// from a copy of the shipped ones, and the program's start over the result, command server included.
    /// </summary>
    [Collection(CommandServerCollection.Name)]
    public class SettingsConversionTests
    {
        /// <summary>
        /// These components are dropped from the old layout; the converted list must have them
        /// appended after the converted devices.
        /// </summary>
        private static readonly string[] NewComponents = { "TLAPSE", "COMSERV", "PYMCS", "IMVIEWER" };

        [Fact]
        public void OldSettingsAreConvertedAndTheProgramStartsAndStopsOverThem()
        {
            // The rig hands MakeOldLayout the settings folder before the start, so the conversion
            // runs as part of the start.
            using var rig = new CommandServerRig(MakeOldLayout);
            var microscope = Path.Combine(rig.SettingsDirectory, "Microscope", "Default");

            // The old devices keep their listed order, and the new components follow them.
            Assert.Equal(new[] { "STAGE", "ILFW", "EMFW", "ILUM1", "ILUM2", "PHMAN", "ACQ", "CAM" }.Concat(NewComponents),
                         rig.Components.Select(c => c.Name));
            Assert.Equal("JsonCommandServer", (string)Read(Path.Combine(microscope, "COMSERV_Component.json"))["ComponentType"]);
            Assert.Equal("PyMCS", (string)Read(Path.Combine(microscope, "PYMCS_Component.json"))["PyMCSPath"]);
            Assert.Equal(new[] { "ILFW", "EMFW", "ILUM1" }, Read(Path.Combine(microscope, "TLAPSE_Component.json"))["SettableDevices"].Values<string>());
            Assert.Equal("Illumination2", (string)Read(Path.Combine(microscope, "ILUM2_Component.json"))["PanelLocation"]);
            // The stray device file written by MakeOldLayout is removed by the conversion.
            Assert.False(File.Exists(Path.Combine(microscope, "ADLS_Device.json")));
            Assert.True(File.Exists(Path.Combine(rig.SettingsDirectory, "Objective", "Water immersion 20X", "CAM_Objective.json")));
            Assert.Equal("SoftwareStageXYZ", (string)Read(Path.Combine(rig.SettingsDirectory, "Drivers", "Software", "STAGE_Driver.json"))["DriverType"]);
            // The stage device settings file was deleted in the old layout and comes back with a
            // MinTileOverlap of 10.
            Assert.Equal(10, (double)Read(Path.Combine(rig.UserDirectory, "STAGE_DeviceSettings.json"))["MinTileOverlap"]);
            // The extra TIFF storage entry from the old layout is dropped, leaving only Default.
            Assert.Equal(new[] { "Default" }, Read(Path.Combine(rig.UserDirectory, "CAM_StorageSettings.json"))["Items"].Select(i => (string)i["Name"]));
            // The old interval of 1 min plus 30 s converts to 90 s.
            Assert.Equal(90.0, (double)Read(Path.Combine(rig.UserDirectory, "TLAPSE_AcquisitionSettings.json"))["TimeInterval"]);
            var applicationSettings = Read(Path.Combine(rig.SettingsDirectory, "Microscope", "ApplicationSettings.json"));
            Assert.Equal(("2.2.1.0", "Water immersion 20X"), ((string)applicationSettings["Version"], (string)applicationSettings["DefaultObjective"]));
            using (var client = new CommandClient())
            {
                Assert.True((bool)client.Send("System", "Ping")["Success"]);
            }

            // The stop disposes the command server (listed after the stage, so disposed first) without error, and
            // its port closes.
            Assert.StartsWith("Could not dispose component 'STAGE'.", rig.Stop());
            // Nothing listens on the port anymore, so connecting throws.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", CommandServerRig.Port).Dispose());
        }

        /// <summary>
        /// Turns the shipped settings back into the layout before 2.2: devices instead of components, without the
        /// components that came with 2.2; the objective settings beside the microscope's; driver types ending in
        /// "Driver"; user settings lists as bare arrays, the acquisition settings of before 2.2 and no stage device
        /// settings.
        /// </summary>
        private static void MakeOldLayout(string settings)
        {
            var applicationFile = Path.Combine(settings, "Microscope", "ApplicationSettings.json");
            var application = Read(applicationFile);
            // This version is lower than both conversion steps, so the conversion chain starts
            // from the beginning.
            application["Version"] = "2.1.0.0";
            application.Remove("DefaultObjective");
            application["PyMCSPath"] = "PyMCS";
            application["PythonInterpreter"] = "python";
            File.WriteAllText(applicationFile, application.ToString());

            var microscope = Path.Combine(settings, "Microscope", "Default");
            var devices = new JArray();
            // Each listed component file is deleted. New components are dropped, and the others
            // are rewritten as device files with the component-only fields removed.
            foreach (var name in Read(Path.Combine(microscope, "MicroscopeSettings.json"))["Components"].Values<string>())
            {
                var file = Path.Combine(microscope, name + "_Component.json");
                var component = Read(file);
                File.Delete(file);
                if (NewComponents.Contains(name))
                {
                    continue;
                }
                // The device type is the component type with "Device" appended.
                devices.Add(new JObject
                {
                    ["DeviceName"] = name,
                    ["DeviceType"] = (string)component["ComponentType"] + "Device",
                    ["DeviceLabel"] = component["ComponentLabel"]
                });
                component.Remove("ComponentType");
                component.Remove("ComponentLabel");
                component.Remove("PanelLocation");
                File.WriteAllText(Path.Combine(microscope, name + "_Device.json"), component.ToString());
            }
            File.WriteAllText(Path.Combine(microscope, "MicroscopeDevices.json"), devices.ToString());
            // This replaces the component list, so only the devices file names the parts of the
            // microscope.
            File.WriteAllText(Path.Combine(microscope, "MicroscopeSettings.json"), @"{ ""VerifyCameraImageReceived"": false }");
            File.WriteAllText(Path.Combine(microscope, "ADLS_Device.json"), "{}");

            var objective = Path.Combine(settings, "Objective");
            // The objective files are moved flat into the microscope folder, and the Objective
            // tree is then deleted.
            foreach (var file in Directory.GetFiles(Path.Combine(objective, "Water immersion 20X")))
            {
                File.Move(file, Path.Combine(microscope, Path.GetFileName(file)));
            }
            Directory.Delete(objective, true);

            foreach (var file in Directory.GetFiles(Path.Combine(settings, "Drivers"), "*.json", SearchOption.AllDirectories))
            {
                var driver = Read(file);
                driver["DriverType"] = (string)driver["DriverType"] + "Driver";
                File.WriteAllText(file, driver.ToString());
            }

            var user = Path.Combine(settings, "User", "Default");
            foreach (var file in Directory.GetFiles(user))
            {
                var json = Read(file);
                json.Remove("Version");
                // Files that have an Items list are written as that bare array, and the others as
                // the object without Version.
                File.WriteAllText(file, json["Items"]?.ToString() ?? json.ToString());
            }
            var storage = JArray.Parse(File.ReadAllText(Path.Combine(user, "CAM_StorageSettings.json")));
            // A copy of the first storage entry, renamed TIFF with a different format, gives the
            // conversion an entry to drop.
            var tiffStack = (JObject)storage[0].DeepClone();
            tiffStack["Name"] = "TIFF";
            tiffStack["Format"] = "TIFF Stack";
            storage.Add(tiffStack);
            File.WriteAllText(Path.Combine(user, "CAM_StorageSettings.json"), storage.ToString());
            File.Delete(Path.Combine(user, "STAGE_DeviceSettings.json"));
            File.Delete(Path.Combine(user, "TLAPSE_AcquisitionSettings.json"));
            // The old acquisition settings split the interval into minutes and seconds and keep
            // per-channel device settings.
            File.WriteAllText(Path.Combine(user, "AcquisitionSettings.json"), @"{
              ""TimeIntervalMin"": 1, ""TimeIntervalSec"": 30, ""Repetitions"": 1, ""ExperimentName"": ""Experiment"", ""DeviceSettings"": [],
              ""Settings"": [ { ""Name"": ""Settings 1"", ""Enabled"": true, ""ZStackEnabled"": true, ""ZStackName"": ""Stack 1"",
                ""Views"": ""View1"", ""DeviceSettings"": [],
                ""Channels"": [ { ""Name"": ""Channel 1"", ""Enabled"": true, ""AcquireNthTimePoint"": 1, ""Color"": ""Green"",
                                 ""IlluminationSetting"": ""488 nm"", ""ExposureSetting"": ""Both sides"", ""Camera"": 0,
                                 ""DeviceSettings"": [ { ""Name"": ""ILUM1"", ""Settings"": ""Default"" } ] } ] } ],
              ""ChannelPresets"": [],
              ""Photomanipulation"": { ""Name"": ""Bleach"", ""Enabled"": false, ""IlluminationInternal"": true, ""IlluminationSetting"": ""488 nm"",
                                      ""IlluminationFilterSetting"": ""Empty"", ""IlluminationIntensityExternal"": 0, ""Positions"": ""Position 1"",
                                      ""TimePoint"": 0 }
            }");
        }

        private static JObject Read(string file) => JObject.Parse(File.ReadAllText(file));
    }
}
