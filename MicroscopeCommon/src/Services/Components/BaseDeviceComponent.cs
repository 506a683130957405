/*
 * Wraps a device of type D as a component. Initialize creates and initializes the device; Start
 * starts the device's worker thread, connects, and refreshes the view model; Dispose releases the
 * device. User settings and command execution are passed straight to the device, and the UI bundle
 * adds Connect and Disconnect menu entries. Initialize must run before any other member, because
 * Device is only created there.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MicroscopeCommon.Models.Commands.Executors;
using MicroscopeCommon.Models.Settings;
using MicroscopeCommon.UI.ComponentUIBundle;
using MicroscopeCommon.UI.Core;
using NLog;

namespace MicroscopeCommon.Services.Components {
	public abstract class BaseDeviceComponent<D, VM> : BaseComponent, IDeviceComponent, IUserSettingsOwner, ICommandExecutorOwner 
		where D : Devices.IDevice 
		where VM : DeviceViewModel {
		
		protected abstract VM DeviceViewModel { get; }
		
		private const string ConnectMenuHeader = "Connect";
		private const string DisconnectMenuHeader = "Disconnect";
		
		public D Device { get; private set; }
		Devices.IDevice IDeviceComponent.Device => Device;
		
		public ICommandExecutor CommandExecutor => Device;
		
		/// <summary>
		/// For Label "Stage" and Name "stage1" this gives "Stage (stage1)", the title of this
		/// component's submenu.
		/// </summary>
		protected string MenuName => Label + " (" + Name + ")";

		public bool HasPendingChanges => Device.HasPendingChanges;


		public override string Initialize(string name, string label, MicroscopeAppServices services) {
			var message = base.Initialize(name, label, services);
			if (message != null) {
				return message;
			}

			// D needs a public parameterless constructor for Activator.CreateInstance.
			Device = Activator.CreateInstance<D>();
			message = Device.Initialize(name, services);
			if (message != null) {
				return "Could not initialize the device of '" + Label + "'. " + message;
			}
			
			return null;
		}

		public override string Start() {
			var message = base.Start();
			if (message != null) {
				return message;
			}
			
			// The thread must be running before Connect, because Connect is queued to that thread
			// and waits for its result.
			Device.StartDeviceThread();

			// Connect runs synchronously with a zero wait, so it fails at once if another task
			// holds the device; the view model is only touched after a successful connect.
			var result = Device.Connect();
			if (result.Error != null) {
				return "Could not connect to the device of '" + Label + "'. " + result.Error;
			}
			
			DeviceViewModel.Update();
			DeviceViewModel.SelectStartupSettings();
			
			return null;
		}


		public override void Dispose() {
			base.Dispose();
			Device.Dispose();
		}

		public override ComponentUIBundle GetUI() {
			var ui = base.GetUI();

			var connectMenuItem = new MenuItem {
				Header = ConnectMenuHeader
			};
			connectMenuItem.Click += ConnectMenuItemOnClick;

			var disconnectMenuItem = new MenuItem {
				Header = DisconnectMenuHeader
			};
			disconnectMenuItem.Click += DisconnectMenuItemOnClick;

			// In WPF the underscore marks the access key of the Components menu.
			var menuPath = new List<string> {"_Components", MenuName}.AsReadOnly();
			return ui.Add(null, null, new List<MenuItemInfo> {
				new MenuItemInfo(connectMenuItem, menuPath),
				new MenuItemInfo(disconnectMenuItem, menuPath)
			}.AsReadOnly());
		}

		public override void UpdateUI() {
			base.UpdateUI();
			DeviceViewModel.Update();
		}

		public string SaveUserSettings(string directory) {
			return Device.SaveUserSettings(directory);
		}

		public void FreezeUserSettings() {
			Device.FreezeUserSettings();
		}

		public void UnfreezeUserSettings() {
			Device.UnfreezeUserSettings();
		}


		private void ConnectMenuItemOnClick(object sender, RoutedEventArgs e) {
			// BeginConnect only queues the task, so the error shown here comes from queuing, such
			// as a busy device; the task's own outcome appears later in DeviceTaskState.
			var result = Device.BeginConnect();
			if (result.Error != null) {
				Services.PromptService.ShowError("Connect: " + result.Error);
			}
		}

		private void DisconnectMenuItemOnClick(object sender, RoutedEventArgs e) {
			var result = Device.BeginDisconnect();
			if (result.Error != null) {
				Services.PromptService.ShowError("Disconnect: " + result.Error);
			}
		}
	}
}
