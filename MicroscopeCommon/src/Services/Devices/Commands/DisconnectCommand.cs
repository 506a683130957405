/*
 * Command that disconnects the target device synchronously and reports its error and execution
 * time.
 */
using System.Threading;
using MicroscopeCommon.Models.Commands;

namespace MicroscopeCommon.Services.Devices.Commands {
	public class DisconnectCommand : BaseCommand<IDevice> {
		public override IResponse Apply(IDevice source, CancellationToken ct) {
			return new BaseResponse(source.Disconnect());
		}
	}
}
