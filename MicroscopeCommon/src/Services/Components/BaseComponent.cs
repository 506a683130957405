/*
 * No-op base for components. Initialize only records the name, label and services, and every other
 * string-returning lifecycle step succeeds by returning null. BaseDeviceComponent calls these base
 * steps first and stops on any non-null message.
 */
using System.Collections.ObjectModel;
using MicroscopeCommon.Models.Settings;
using MicroscopeCommon.UI.ComponentUIBundle;
using MicroscopeCommon.UI.Core;
using NLog;
using SoftwareCommon.Models.Core;

namespace MicroscopeCommon.Services.Components {
	// The noop implementation of IComponent
	public abstract class BaseComponent : ModifiableObject, IComponent {
		public string Name { get; private set; }
		public string Label { get; private set; }
		protected MicroscopeAppServices Services { get; private set; }
		

		public virtual string Initialize(string name, string label, MicroscopeAppServices services) {
			Name = name;
			Label = label;
			Services = services;
			return null;
		}

		public virtual string LoadDependencies(ReadOnlyCollection<IComponent> components) {
			return null;
		}

		public virtual string Start() {
			return null;
		}

		public virtual ComponentUIBundle GetUI() {
			// Returns an empty bundle that subclasses add their menu entries to.
			return new ComponentUIBundle();
		}
		
		public virtual void Dispose() { }
		public virtual void UpdateUI() { }
	}
}
