using System.Threading;
using MicroscopeCommon.Models.Commands.Executors;
using Newtonsoft.Json;

namespace MicroscopeCommon.Models.Commands {
	/// <summary>
	/// The serialized reply for a remote command.
	/// </summary>
	public interface IResponse {
		/// <summary>
		/// Whether the command execution was successful.
		/// </summary>
		[JsonRequired]
		bool Success { get; }
		
		/// <summary>
		/// The error message in case the execution failed. Otherwise null.
		/// </summary>
		[JsonProperty(Required = Required.AllowNull)]
		string ErrorMessage { get; }

		/// <summary>
		/// The execution time in milliseconds.
		/// </summary>
		[JsonProperty(Required = Required.AllowNull)]
		double? Time { get; }
	}

	/// <summary>
	/// Commands are routed by ComponentName and CommandName, then applied to that component's
	/// executor.
	/// </summary>
	public interface ICommand {
		[JsonRequired]
		string ComponentName { get; }
		
		[JsonRequired]
		string CommandName { get; }
		
		
		IResponse Apply(ICommandExecutor source, CancellationToken ct = default);
	}
}
