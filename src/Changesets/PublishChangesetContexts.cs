/*
 * The contexts of the two publish endpoints: queuing a publish job answers 202 with the job, and
 * reading a job answers 200 with its status. A missing changeset or job answers 404.
 */
using Dalnonix.Cms.Service.V1.Problems;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Dalnonix.Cms.Service.V1.Internal.Changesets;

/// Which content validations a publish skips.
[Flags]
internal enum SkipValidation
{
    None = 0,
    RequiredProperties = 1,
    LocalizationRequirements = 2,
}

internal sealed class PublishInternalChangesetContext : CommandContext<QueuedPublishJob?>
{
    public required string Key { get; init; }

    public SkipValidation SkipValidation { get; init; }

    public string? CorrelationId { get; init; }

    public void ChangesetNotFound() => NotFound($"Unable to find a changeset with the key '{Key}'.");

    protected override IActionResult CreateDefaultResult() => new ObjectResult(Result) { StatusCode = StatusCodes.Status202Accepted };
}

internal sealed class PublishChangesetJobStatusContext : CommandContext<PublishChangesetJobStatus?>
{
    public required string ChangesetKey { get; init; }

    public required string JobKey { get; init; }

    public void ChangesetNotFound() => NotFound($"Unable to find a changeset with the key '{ChangesetKey}'.");

    public void JobNotFound() => NotFound($"Unable to find a publish job with the key '{JobKey}' for the changeset '{ChangesetKey}'.");
}
