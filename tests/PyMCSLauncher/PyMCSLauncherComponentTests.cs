/*
 * Builds a scripts tree in a unique temporary folder, with one folder per version, and points a
 * PYMCS component file at it. It then initializes PyMCSLauncherComponent and reads its private
 * script table through reflection. The test expects only the version folder whose major and minor
 * numbers match the entry assembly's to be kept. From that folder it expects only the script whose
 * first line is a "#" comment, labelled with that comment's text. Dispose deletes the whole tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.SettingsManager;
using PyMCSLauncher;
using SoftwareCommon.Services.PermissionManager;
using Xunit;

namespace MicroscopeTests
{
    public class PyMCSLauncherComponentTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each test instance keeps concurrently running tests out of each other's
        /// folders.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "PyMCS_" + Guid.NewGuid().ToString("N"));

        public void Dispose() => Directory.Delete(_root, true);

        /// <summary>
        /// Writes &lt;root&gt;/scripts/&lt;versionFolder&gt;/scripts/&lt;name&gt;.py, with the
        /// given first line followed by one print line.
        /// </summary>
        private void WriteScript(string versionFolder, string name, string firstLine)
        {
            var scripts = Path.Combine(_root, "scripts", versionFolder, "scripts");
            Directory.CreateDirectory(scripts);
            File.WriteAllText(Path.Combine(scripts, name + ".py"), firstLine + "\nprint('run')\n");
        }

        [Fact]
        public void InitializeFindsLabelledScriptsOfTheMatchingVersion()
        {
            // The program's version is the entry assembly's: under the test runner, that of its host.
            var version = Assembly.GetEntryAssembly().GetName().Version;
            // The folder keeps patch 2 in the key found below, and the folder with minor plus one
            // is the one left out.
            var matching = $"v{version.Major}.{version.Minor}.2";
            WriteScript(matching, "Tiles", "# Tile scan");
            WriteScript(matching, "Helper", "import os");
            WriteScript($"v{version.Major}.{version.Minor + 1}.0", "Other", "# Other version");
            var microscope = Path.Combine(_root, "Microscope");
            Directory.CreateDirectory(microscope);
            // JsonConvert.ToString quotes and escapes the path, so backslashes in a Windows temp
            // path still give valid JSON.
            File.WriteAllText(Path.Combine(microscope, "PYMCS_Component.json"),
                              "{\"ComponentType\":\"PyMCSLauncher\",\"ComponentLabel\":\"Scripts\",\"PyMCSPath\":"
                              + Newtonsoft.Json.JsonConvert.ToString(Path.Combine(_root, "scripts"))
                              + ",\"PythonInterpreter\":\"python3\"}");
            var settingsManager = new FileMicroscopeSettingsManager { MicroscopeDirectory = microscope };
            var services = new MicroscopeAppServices(settingsManager, null, new SimplePermissionManager(false));
            var component = new PyMCSLauncherComponent();

            Assert.Null(component.Initialize("PYMCS", "Scripts", services));

            // _pyMCSScripts maps each version to (label, arguments) pairs; the field is
            // non-public, so it is read by reflection.
            var scripts = (Dictionary<Version, List<Tuple<string, string>>>)typeof(PyMCSLauncherComponent)
                .GetField("_pyMCSScripts", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(component);
            var found = Assert.Single(scripts);
            Assert.Equal(Version.Parse(matching.Substring(1)), found.Key);
            var script = Assert.Single(found.Value);
            Assert.Equal("Tile scan", script.Item1);
            // The arguments are -E, the quoted gui/script_gui.py path inside the matching version
            // folder, then the quoted script name without .py.
            Assert.Equal("-E \"" + Path.Combine(_root, "scripts", matching, "gui", "script_gui.py") + "\" \"Tiles\"", script.Item2);
        }
    }
}
