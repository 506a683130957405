/*
 * Component contract: a lifecycle of Initialize, LoadDependencies and Start, whose string results
 * are null on success in the implementations shown, plus UI access and disposal.
 */
using System;
using System.Collections.ObjectModel;
using SoftwareCommon.Models.Core;
using MicroscopeCommon.UI.ComponentUIBundle;

namespace MicroscopeCommon.Services.Components {
	public interface IComponent : IDisposable, IAdvancedModifiable {
		string Name { get; }
		string Label { get; }

		string Initialize(string name, string label, MicroscopeAppServices services);
		string LoadDependencies(ReadOnlyCollection<IComponent> components);
		string Start();

		ComponentUIBundle GetUI();
		void UpdateUI();
	}
}
