/*
 * Base executor that runs a command by passing itself to the command's Apply, so the command
 * chooses its own typed overload; by default it lists no command types and its reset does nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using MicroscopeCommon.Models.Commands;

namespace MicroscopeCommon.Models.Commands.Executors {
	public abstract class BaseCommandExecutor : ICommandExecutor {
		/// <summary>
		/// Builds a new empty list on each read.
		/// </summary>
		public virtual ReadOnlyCollection<Type> CommandsType => new List<Type>().AsReadOnly();
		

		public IResponse Execute(ICommand command, CancellationToken ct = default) {
			return command.Apply(this, ct);
		}

		public virtual void ResetExecutor() { }
	}
}
