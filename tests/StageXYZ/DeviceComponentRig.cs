using System;
using System.Collections.Generic;
using System.IO;
using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Components;
using MicroscopeCommon.Services.Devices;
using MicroscopeCommon.Services.SettingsManager;
using SoftwareCommon.Services.PermissionManager;
using Xunit;

namespace MicroscopeTests
{
    /// <summary>
    /// A settings folder (Microscope, Drivers, User) in a temporary directory, and device components
    /// started over it as the program starts them: Initialize, LoadDependencies, Start.
    /// </summary>
    internal sealed class DeviceComponentRig : IDisposable
    {
        private readonly List<IDevice> _devices = new List<IDevice>();

        public DeviceComponentRig()
        {
            foreach (var kind in new[] { "Microscope", "Drivers", "User" })
            {
                Directory.CreateDirectory(Path.Combine(Root, kind));
            }

            var settingsManager = new FileMicroscopeSettingsManager
            {
                MicroscopeDirectory = Path.Combine(Root, "Microscope"),
                DriverDirectory = Path.Combine(Root, "Drivers"),
                UserDirectory = UserDirectory
            };
            Services = new MicroscopeAppServices(settingsManager, new TestPromptService(), new SimplePermissionManager(false));
        }

        public string Root { get; } = Path.Combine(Path.GetTempPath(), "DeviceComponent_" + Guid.NewGuid().ToString("N"));

        public string UserDirectory => Path.Combine(Root, "User");

        public MicroscopeAppServices Services { get; }

        public void Write(string kind, string file, string json) => File.WriteAllText(Path.Combine(Root, kind, file), json);

        /// <summary>
        /// Starts the component over the folder. Its device is disposed with the rig; the component
        /// itself is not, as its Dispose may close WPF windows.
        /// </summary>
        public T Start<T>(string name, string label) where T : IDeviceComponent, new()
        {
            var component = new T();

            Assert.Null(component.Initialize(name, label, Services));
            _devices.Add(component.Device);
            Assert.Null(component.LoadDependencies(new List<IComponent> { component }.AsReadOnly()));
            Assert.Null(component.Start());
            return component;
        }

        public void Dispose()
        {
            foreach (var device in _devices)
            {
                device.Dispose();
            }

            Directory.Delete(Root, true);
        }
    }
}
