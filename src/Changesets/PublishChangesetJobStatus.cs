/*
 * A queued publish job, and its state as the polling endpoint reports it.
 */
namespace Dalnonix.Cms.Service.V1.Internal.Changesets;

/// <param name="JobKey">The job's key, 32 hex digits.</param>
internal sealed record QueuedPublishJob(string JobKey);

internal enum PublishChangesetJobState
{
    Running,
    Completed,
    Failed,
}

internal enum PublishChangesetItemStatus
{
    Published,
    Failed,
    Cancelled,
}

internal sealed class PublishChangesetJobStatus
{
    public required string JobKey { get; init; }

    public required string ChangesetKey { get; init; }

    public PublishChangesetJobState State { get; init; }

    public DateTimeOffset Created { get; init; }

    public DateTimeOffset? Completed { get; init; }

    public string? CreatedBy { get; init; }

    /// Only once the job has completed.
    public PublishChangesetJobResult? Result { get; init; }

    /// Only once the job has failed.
    public string? ErrorMessage { get; init; }
}
