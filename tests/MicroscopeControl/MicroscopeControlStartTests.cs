/*
 * Starts the program's components from the default sets named in the application settings of a
 * copied settings folder. It then checks the started list against the microscope set's files and
 * checks that Stop saves user settings and empties the list. xUnit builds a new instance for each
 * test, so every test gets its own rig from the constructor and disposes it afterwards. The
 * collection attribute runs these tests one at a time with the other tests of that collection. Two
 * tests edit the PYMCS component file before starting, so the start fails at type lookup or in
 * Initialize.
 */
using System;
using System.IO;
using System.Linq;
using MicroscopeControl.UI;
using Newtonsoft.Json.Linq;
using PyMCSLauncher;
using StageXYZ;
using Xunit;

namespace MicroscopeTests
{
    /// <summary>
    /// Starts MicroscopeControl's components through MicroscopeControlViewModel, as the App does,
    /// over a copy of the shipped Settings folder with its default settings sets. The start opens the command
    /// server's port.
    /// </summary>
    [Collection(CommandServerCollection.Name)]
    public class MicroscopeControlStartTests : IDisposable
    {
        /// <summary>
        /// A new rig is built for each test, as xUnit constructs the class once per test, so each
        /// test edits only its own copy of the settings folder.
        /// </summary>
        private readonly ShippedSettingsRig _shippedSettings = new ShippedSettingsRig("MicroscopeControlStart", withCommandServer: true);
        private readonly string _settingsDirectory;
        private readonly MicroscopeControlViewModel _viewModel;

        public MicroscopeControlStartTests()
        {
            _settingsDirectory = _shippedSettings.SettingsDirectory;
            _viewModel = _shippedSettings.ViewModel;
        }

        public void Dispose()
        {
            // Stop runs before the rig is disposed, so components started by a test are stopped
            // even after a failed assertion; a test that already stopped calls it again here on an
            // empty component list.
            _viewModel.Stop();
            _shippedSettings.Dispose();
        }

        [Fact]
        public void ShippedSettingsStartEveryListedComponentAndStop()
        {
            // LoadApplicationSettings returns null on success; each default set it names must be
            // one of the set names found for its kind.
            Assert.Null(_viewModel.LoadApplicationSettings(out var settings));
            Assert.Contains(settings.DefaultMicroscope, _viewModel.GetSettingsNames(MicroscopeControlViewModel.MicroscopeSettingsDirectory));
            Assert.Contains(settings.DefaultObjective, _viewModel.GetSettingsNames(MicroscopeControlViewModel.ObjectiveSettingsDirectory));
            Assert.Contains(settings.DefaultDrivers, _viewModel.GetSettingsNames(MicroscopeControlViewModel.DriverSettingsDirectory));
            Assert.Contains(settings.DefaultUser, _viewModel.GetSettingsNames(MicroscopeControlViewModel.UserSettingsDirectory));

            // Stays at -1 unless the callback runs, so the check below fails both when no progress
            // is reported and when the last report is short of 100.
            double lastProgress = -1;
            var message = _viewModel.Start(settings.DefaultMicroscope, settings.DefaultObjective,
                                           settings.DefaultDrivers, settings.DefaultUser,
                                           (progress, text) => lastProgress = progress);

            Assert.Null(message);
            Assert.Equal(100, lastProgress);
            var microscopeDirectory = Path.Combine(_settingsDirectory, "Microscope", settings.DefaultMicroscope);
            // The Components array of MicroscopeSettings.json; Assert.Equal on sequences also
            // checks that the components were started in this order.
            var listed = JObject.Parse(File.ReadAllText(Path.Combine(microscopeDirectory, "MicroscopeSettings.json")))["Components"]
                                .Select(t => (string) t).ToList();
            Assert.Equal(listed, _viewModel.Components.Select(c => c.Name));
            foreach (var component in _viewModel.Components)
            {
                // Each component's label must equal ComponentLabel from <Name>_Component.json in
                // the same microscope folder.
                var componentFile = JObject.Parse(File.ReadAllText(Path.Combine(microscopeDirectory, component.Name + "_Component.json")));
                Assert.Equal((string) componentFile["ComponentLabel"], component.Label);
            }
            // The PYMCS entry must be built as PyMCSLauncherComponent from its ComponentType, the
            // field the unknown-type test below replaces.
            Assert.IsType<PyMCSLauncherComponent>(_viewModel.Components.Single(c => c.Name == "PYMCS"));

            // StageXYZComponent.Dispose closes its WPF window, which can't load headless: Stop reports
            // it and still disposes the others; the stage's device is disposed here instead.
            // Stop saves every component's user settings into the chosen User set.
            var zStacksFile = Path.Combine(_settingsDirectory, "User", settings.DefaultUser, "STAGE_ZStackSettings.json");
            // Deleting the file first means its presence after Stop shows that Stop wrote it.
            File.Delete(zStacksFile);
            // Taken before Stop, which empties Components and leaves no other way to reach the
            // stage.
            var stage = (StageXYZComponent) _viewModel.Components.Single(c => c.Name == "STAGE");
            Assert.StartsWith("Could not dispose component 'STAGE'.", _viewModel.Stop());
            stage.Device.Dispose();
            Assert.True(File.Exists(zStacksFile));
            Assert.Empty(_viewModel.Components);
        }

        [Fact]
        public void UnknownComponentTypeStopsTheStart()
        {
            // The edit is made before any start, so Start reads the changed file when it builds
            // the components.
            EditPyMCSComponentFile(json => json["ComponentType"] = "NoSuchInstrument");

            var message = StartWithDefaults();

            Assert.Equal("Unknown component type 'NoSuchInstrument' of component 'PYMCS'.", message);
            // Nothing left over from the failed start makes Stop report an error.
            Assert.Null(_viewModel.Stop());
        }

        [Fact]
        public void FailingInitializeStopsTheStartWithItsMessage()
        {
            // Without PythonInterpreter, Initialize rejects the PYMCS settings, and Start returns
            // that message prefixed with the component's name.
            EditPyMCSComponentFile(json => json.Remove("PythonInterpreter"));

            var message = StartWithDefaults();

            Assert.StartsWith("Could not initialize component 'PYMCS'. Settings are not valid.", message);
            Assert.Null(_viewModel.Stop());
        }

        private string StartWithDefaults() => _shippedSettings.Start();

        /// <summary>
        /// Looks up the default microscope set first, because the component file sits in that set's
        /// folder; the path given to EditJson starts at the Microscope folder.
        /// </summary>
        private void EditPyMCSComponentFile(Action<JObject> edit)
        {
            Assert.Null(_viewModel.LoadApplicationSettings(out var settings));
            _shippedSettings.EditJson(Path.Combine("Microscope", settings.DefaultMicroscope, "PYMCS_Component.json"), edit);
        }
    }
}
