/*
 * Command that pings the device through its device thread; the ping only runs on a Ready device.
 */
using System.Threading;
using MicroscopeCommon.Models.Commands;

namespace MicroscopeCommon.Services.Devices.Commands {
	public class PingCommand : BaseCommand<IDevice> {
		public override IResponse Apply(IDevice source, CancellationToken ct) {
			return new BaseResponse(source.Ping());
		}
	}
}
