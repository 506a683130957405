/*
 * Applying this command to a TimeLapseController reads its ExperimentDirectory and returns it in a
 * GetExperimentDirectoryResponse, changing nothing and taking no lock.
 */
using System.Collections.Immutable;
using System.Threading;
using MicroscopeCommon.Models.Commands;

namespace TimeLapseController.Services.TimeLapseController.Models.Commands;

internal class GetExperimentDirectoryCommand
    : BaseCommand<TimeLapseController>
{
    public override IResponse Apply(TimeLapseController source, CancellationToken ct) =>
        new GetExperimentDirectoryResponse {
            ExperimentDirectory = source.ExperimentDirectory
        };
}

internal class GetExperimentDirectoryResponse : BaseResponse
{
    public required string ExperimentDirectory { get; init; }
}
