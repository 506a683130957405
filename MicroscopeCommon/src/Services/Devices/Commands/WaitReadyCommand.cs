/*
 * Command that blocks, with no timeout, until the device has no task in flight, then reports
 * whether it is ready.
 */
using System.Threading;
using MicroscopeCommon.Models.Commands;
namespace MicroscopeCommon.Services.Devices.Commands {
	public class WaitReadyCommand : BaseCommand<IDevice> {
		public override IResponse Apply(IDevice source, CancellationToken ct) {
			return new BaseResponse(source.WaitReady());
		}
	}
}
