/*
 * Command that answers without touching its executor and always returns a successful response with
 * no time, so it only confirms that dispatch reached it.
 */
using System.Threading;
using MicroscopeCommon.Models.Commands.Executors;
using Newtonsoft.Json;
using NLog;

namespace MicroscopeCommon.Models.Commands {
	public class PingCommand : ICommand {
		[JsonRequired]
		public string ComponentName { get; set; }
		
		[JsonRequired]
		public string CommandName { get; set; }
		
		public IResponse Apply(ICommandExecutor source, CancellationToken ct) {
			return new BaseResponse();
		}
	}
}
