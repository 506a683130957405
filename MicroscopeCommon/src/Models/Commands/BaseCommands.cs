/*
 * Defines the response every command returns and a typed base class for commands. BaseResponse
 * derives Success from whether an error text is present, so none of its constructors produces a
 * response that both succeeds and carries a message. BaseCommand sends the untyped Apply from
 * ICommand to a typed Apply on its executor type S.
 */
using System;
using System.Threading;
using MicroscopeCommon.Models.Commands.Executors;
using MicroscopeCommon.Services.Devices;
using Newtonsoft.Json;

namespace MicroscopeCommon.Models.Commands {
	public class BaseResponse : IResponse {
		[JsonRequired]
		public bool Success { get; protected set; }
		
		[JsonProperty(Required = Required.AllowNull)]
		public string ErrorMessage { get; protected set; }

		[JsonProperty(Required = Required.AllowNull)]
		public double? Time { get; protected set; }


		// Preferred for a null argument, which the other constructors would also take.
		[System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
		public BaseResponse(string errorMessage = null) {
			// A null error means success: new BaseResponse() gives Success true, and new
			// BaseResponse("x") gives Success false with that message.
			Success = errorMessage == null;
			ErrorMessage = errorMessage;
			Time = null;
		}
		
		public BaseResponse(double? time) {
			Success = true;
			ErrorMessage = null;
			Time = time;
		}
		
		/// <summary>
		/// Copies the device result unchanged, so a task that ran synchronously keeps its execution
		/// time in milliseconds.
		/// </summary>
		public BaseResponse(DeviceTaskResult result) {
			Success = result.Error == null;
			ErrorMessage = result.Error;
			Time = result.ExecutionTime;
		}
	}
	
	
	public abstract class BaseCommand<S> : ICommand where S : ICommandExecutor {
		[JsonRequired]
		public string ComponentName { get; set; }
		
		[JsonRequired]
		public string CommandName { get; set; }
		
		
		public abstract IResponse Apply(S source, CancellationToken ct);

		/// <summary>
		/// The check and cast let an executor call command.Apply(this) without knowing S; an
		/// executor of any other type gets an ArgumentException.
		/// </summary>
		public IResponse Apply(ICommandExecutor source, CancellationToken ct) {
			if (!(source is S)) {
				// Should never happen
				throw new ArgumentException("Unexpected command source type.");
			}
			return Apply((S)source, ct);
		}
	}
}
