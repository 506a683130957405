using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Components;
using MicroscopeCommon.Services.Devices;
using MicroscopeCommon.Services.Drivers;
using MicroscopeControl.UI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MicroscopeTests
{
    /// <summary>
    /// A copy of the shipped Settings folder in a temporary directory, and MicroscopeControlViewModel over it as the
    /// App makes it. The rigs that start the program over the shipped settings build on it. Dispose deletes the copy.
    /// </summary>
    internal sealed class ShippedSettingsRig : IDisposable
    {
        /// <summary>
        /// The stage's user settings with Position 1 at (0, 0, 0) and Position 2 at (100, 50, 10).
        /// </summary>
        public const string TwoStagePositions = @"{ ""Items"": [
                { ""Name"": ""Position 1"", ""PositionX"": 0.0, ""PositionY"": 0.0, ""PositionZ"": 0.0, ""SkipPosition"": false },
                { ""Name"": ""Position 2"", ""PositionX"": 100.0, ""PositionY"": 50.0, ""PositionZ"": 10.0, ""SkipPosition"": false } ],
                ""Version"": ""3.0.0.0"" }";

        /// <param name="directoryPrefix">The start of the temporary directory's name.</param>
        /// <param name="withCommandServer">Keeps the command server (COMSERV), whose port is fixed, among the default
        /// microscope's components; only the tests in <see cref="CommandServerCollection"/> keep it.</param>
        public ShippedSettingsRig(string directoryPrefix, bool withCommandServer = false)
        {
            SettingsDirectory = Path.Combine(Path.GetTempPath(), directoryPrefix + "_" + Guid.NewGuid().ToString("N"));
            CopyDirectory(ShippedSettingsDirectory, SettingsDirectory);
            if (!withCommandServer)
            {
                EditJson(Path.Combine("Microscope", "Default", "MicroscopeSettings.json"),
                         json => ((JArray)json["Components"]).Where(t => (string)t == "COMSERV").ToList().ForEach(t => t.Remove()));
            }
            ViewModel = new MicroscopeControlViewModel(SettingsDirectory, new TestPromptService(), false);
        }

        /// <summary>
        /// The Settings folder shipped with the program, as the build puts it beside the tests.
        /// </summary>
        public static string ShippedSettingsDirectory => Path.Combine(AppContext.BaseDirectory, "Settings");

        public string SettingsDirectory { get; }

        public string UserDirectory => Path.Combine(SettingsDirectory, "User", "Default");

        public MicroscopeControlViewModel ViewModel { get; }

        public ReadOnlyCollection<IComponent> Components => ViewModel.Components;

        /// <summary>
        /// Starts the program with the default microscope, objective and user sets and the given drivers set.
        /// </summary>
        /// <param name="driversSet">The drivers set, or null for the default one.</param>
        /// <returns>The start's error, or null.</returns>
        public string Start(string driversSet = null)
        {
            Assert.Null(ViewModel.LoadApplicationSettings(out var settings));
            return ViewModel.Start(settings.DefaultMicroscope, settings.DefaultObjective,
                                   driversSet ?? settings.DefaultDrivers, settings.DefaultUser);
        }

        public T Get<T>(string name) => (T)Components.Single(c => c.Name == name);

        /// <summary>
        /// Reads a JSON file of the copy (a path below its Settings folder), changes it and writes it back.
        /// </summary>
        public void EditJson(string file, Action<JObject> edit)
        {
            var path = Path.Combine(SettingsDirectory, file);
            var json = JObject.Parse(File.ReadAllText(path));
            edit(json);
            File.WriteAllText(path, json.ToString());
        }

        public void WriteUserSettings(string file, string json)
        {
            File.WriteAllText(Path.Combine(UserDirectory, file), json);
        }

        /// <summary>
        /// Disposes the started components' devices, the last first. The components themselves are not disposed:
        /// StageXYZComponent.Dispose closes a WPF window.
        /// </summary>
        public void DisposeDevices()
        {
            foreach (var component in Components.OfType<IDeviceComponent>().Reverse())
            {
                component.Device?.Dispose();
            }
        }

        public void Dispose()
        {
            if (Directory.Exists(SettingsDirectory))
            {
                Directory.Delete(SettingsDirectory, true);
            }
        }

        /// <summary>
        /// Puts a wrapper around a started device's driver (BaseDevice's non-public Driver), so that a test can read
        /// what the driver is handed.
        /// </summary>
        /// <returns>The wrapper.</returns>
        public static TWrapper WrapDriver<TDriver, TWrapper>(BaseDevice<TDriver> device, Func<TDriver, TWrapper> wrap)
            where TDriver : IDeviceDriver
            where TWrapper : TDriver
        {
            var driverProperty = typeof(BaseDevice<TDriver>).GetProperty("Driver", BindingFlags.Instance | BindingFlags.NonPublic);
            var wrapper = wrap((TDriver)driverProperty.GetValue(device));
            driverProperty.SetValue(device, wrapper);
            return wrapper;
        }

        public static void CopyDirectory(string source, string destination)
        {
            Directory.CreateDirectory(destination);
            foreach (var file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(destination, Path.GetFileName(file)));
            }
            foreach (var directory in Directory.GetDirectories(source))
            {
                CopyDirectory(directory, Path.Combine(destination, Path.GetFileName(directory)));
            }
        }
    }

    /// <summary>
    /// A driver that hands every call on to the driver it wraps (see <see cref="ShippedSettingsRig.WrapDriver"/>);
    /// the rigs' recording drivers build on it.
    /// </summary>
    internal abstract class ForwardingDriver<TDriver> : IDeviceDriver where TDriver : IDeviceDriver
    {
        protected ForwardingDriver(TDriver driver)
        {
            Driver = driver;
        }

        protected TDriver Driver { get; }

        public bool IsConnected => Driver.IsConnected;

        public string Initialize(string name, MicroscopeAppServices services) => Driver.Initialize(name, services);

        public string Connect() => Driver.Connect();

        public string Disconnect() => Driver.Disconnect();

        public string Ping() => Driver.Ping();

        public string Update() => Driver.Update();
    }
}
