/*
 * Tests FileMicroscopeSettingsManager over a temporary tree of Microscope, Objective, Drivers and
 * User folders. The constructor creates the tree and points the manager at it; Dispose deletes it.
 * xUnit builds a new instance for each test, so every test starts from empty folders. Files are
 * found by component name plus a suffix such as _Component, _Driver, _Objective or the list name.
 * Each load or save returns null on success and a message otherwise. The nested classes are the
 * smallest settings types that the manager's generic loads accept.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using MicroscopeCommon.Models.Settings;
using MicroscopeCommon.Services.SettingsConverter;
using MicroscopeCommon.Services.SettingsManager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PyMCSLauncher.Models.Settings;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Services.SettingsConverter;
using Xunit;

namespace MicroscopeTests
{
    /// <summary>
    /// FileMicroscopeSettingsManager over the four settings directories, as the components read them.
    /// </summary>
    public class SettingsManagerTests : IDisposable
    {
        /// <summary>
        /// JsonRequired makes a file without DriverType or Port fail to load instead of loading
        /// defaults.
        /// </summary>
        public class TestDriverSettings : IDriverSettings
        {
            [JsonRequired] public string DriverType { get; set; }
            [JsonRequired] public int Port { get; set; }
        }

        public class TestObjectiveSettings : IObjectiveSettings
        {
            [JsonRequired] public double OffsetX { get; set; }
        }

        public class TestItem : UserSettingsItem
        {
            public TestItem(string name) : base(name) { }
            public double Value { get; set; }
            /// <summary>
            /// Clone copies both Name and Value, so a cloned item keeps its data.
            /// </summary>
            public override object Clone() => new TestItem(Name) { Value = Value };
        }

        /// <summary>
        /// A GUID in "N" form (32 hex digits) gives each instance its own folder, so tests that run
        /// side by side do not share files.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "SettingsManager_" + Guid.NewGuid().ToString("N"));
        private readonly FileMicroscopeSettingsManager _manager = new FileMicroscopeSettingsManager();

        public SettingsManagerTests()
        {
            foreach (var kind in new[] { "Microscope", "Objective", "Drivers", "User" })
                Directory.CreateDirectory(Path.Combine(_root, kind));
            _manager.MicroscopeDirectory = Path.Combine(_root, "Microscope");
            _manager.ObjectiveDirectory = Path.Combine(_root, "Objective");
            _manager.DriverDirectory = Path.Combine(_root, "Drivers");
            _manager.UserDirectory = Path.Combine(_root, "User");
        }

        public void Dispose() => Directory.Delete(_root, true);

        private void Write(string kind, string file, string json) => File.WriteAllText(Path.Combine(_root, kind, file), json);

        [Fact]
        public void LoadsComponentDriverObjectiveAndUserSettings()
        {
            Write("Microscope", "PYMCS_Component.json",
                  "{\"ComponentType\":\"PyMCSLauncher\",\"ComponentLabel\":\"Scripts\",\"PyMCSPath\":\"py\",\"PythonInterpreter\":\"python3\"}");
            Write("Drivers", "STAGE_Driver.json", "{\"DriverType\":\"SoftwareStageXYZ\",\"Port\":5000}");
            Write("Objective", "CAM_Objective.json", "{\"OffsetX\":1.5}");
            Write("User", "STAGE_Positions.json", "{\"Items\":[{\"Name\":\"A\",\"Value\":1},{\"Name\":\"B\",\"Value\":2}],\"Version\":\"3.0.0.0\"}");

            // GetComponentBasicInfo reads only the type and label; LoadComponentSettings below
            // reads the full PyMCSLauncher settings from the same file.
            Assert.Null(_manager.GetComponentBasicInfo("PYMCS", out var type, out var label));
            Assert.Equal(("PyMCSLauncher", "Scripts"), (type, label));
            Assert.Null(_manager.LoadComponentSettings("PYMCS", out PyMCSLauncherComponentSettings component));
            Assert.Equal("python3", component.PythonInterpreter);
            Assert.Null(_manager.GetDriverType("STAGE", out var driverType));
            Assert.Equal("SoftwareStageXYZ", driverType);
            Assert.Null(_manager.LoadDriverSettings("STAGE", out TestDriverSettings driver));
            Assert.Equal(5000, driver.Port);
            Assert.Null(_manager.LoadObjectiveSettings("CAM", out TestObjectiveSettings objective));
            Assert.Equal(1.5, objective.OffsetX);

            var list = new UserSettingsList<TestItem>("Position");
            Assert.Null(_manager.LoadUserSettingsList("STAGE", "Positions", list));
            Assert.Equal(new[] { "A", "B" }, list.Names);
            Assert.Equal(2, list.GetItem("B").Value);
            // Loading sets each item's Parent to the list it was loaded into.
            Assert.Same(list, list.GetItem("A").Parent);

            // Saving and reloading the objective checks that the file is written back under the
            // same component name.
            objective.OffsetX = 2.5;
            Assert.Null(_manager.SaveObjectiveSettings("CAM", objective));
            Assert.Null(_manager.LoadObjectiveSettings("CAM", out TestObjectiveSettings reloaded));
            Assert.Equal(2.5, reloaded.OffsetX);
        }

        [Fact]
        public void MissingOrInvalidFilesGiveAMessage()
        {
            // With no file present, both calls return a message.
            Assert.NotNull(_manager.LoadComponentSettings("PYMCS", out PyMCSLauncherComponentSettings _));
            Assert.NotNull(_manager.GetComponentBasicInfo("PYMCS", out _, out _));

            Write("Microscope", "PYMCS_Component.json", "{\"ComponentType\":\"PyMCSLauncher\",\"ComponentLabel\":\"Scripts\",\"PyMCSPath\":\"py\"}");
            // The file lacks PythonInterpreter, and the returned message names the missing field.
            Assert.Contains("PythonInterpreter", _manager.LoadComponentSettings("PYMCS", out PyMCSLauncherComponentSettings _));

            // Truncated JSON fails both the full load and the driver-type read.
            Write("Drivers", "STAGE_Driver.json", "{\"DriverType\": ");
            Assert.NotNull(_manager.LoadDriverSettings("STAGE", out TestDriverSettings _));
            Assert.NotNull(_manager.GetDriverType("STAGE", out _));
        }

        [Fact]
        public void ListConverterUpdatesOldListsAndLeavesCurrentOnes()
        {
            var conversion = new UserSettingsConversionManager(
                new ReadOnlyCollection<IUserSettingsConverter>(new IUserSettingsConverter[] { new UserSettingsListConverterV2_2_0_0() }));
            var oldFile = Path.Combine(_root, "User", "CAM_Old.json");
            var currentFile = Path.Combine(_root, "User", "CAM_Current.json");
            // The old list is a bare array without a Version; the current one is already wrapped
            // in Items with Version 3.0.0.0.
            File.WriteAllText(oldFile, "[{\"Name\":\"A\",\"Value\":1}]");
            var current = "{\"Items\":[{\"Name\":\"B\",\"Value\":2}],\"Version\":\"3.0.0.0\"}";
            File.WriteAllText(currentFile, current);

            foreach (var file in Directory.GetFiles(Path.Combine(_root, "User")))
            {
                Assert.Null(conversion.Convert(File.ReadAllText(file), out var converted));
                File.WriteAllText(file, converted);
            }

            var updated = JObject.Parse(File.ReadAllText(oldFile));
            // The bare array now sits under Items, stamped 2.2.0.0.
            Assert.Equal("2.2.0.0", (string)updated["Version"]);
            Assert.Equal("A", (string)updated["Items"][0]["Name"]);
            Assert.Equal(current, File.ReadAllText(currentFile));
            var list = new UserSettingsList<TestItem>("Camera");
            // This overload takes the full path, so a manager without its directories set can
            // still read the converted list.
            Assert.Null(new FileMicroscopeSettingsManager().LoadUserSettingsList(oldFile, list));
            Assert.Equal(new[] { "A" }, list.Names);
        }
    }
}
