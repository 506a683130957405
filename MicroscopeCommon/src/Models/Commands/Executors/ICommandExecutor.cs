/*
 * Contracts for objects that run commands and list the command types they accept, and for owners
 * that expose such an executor.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using MicroscopeCommon.Models.Commands;

namespace MicroscopeCommon.Models.Commands.Executors {
	public interface ICommandExecutorOwner {
		ICommandExecutor CommandExecutor { get; }
	}

	public interface ICommandExecutor {
		ReadOnlyCollection<Type> CommandsType { get; }
		
		IResponse Execute(ICommand command, CancellationToken ct = default);
		void ResetExecutor();
	}
}
