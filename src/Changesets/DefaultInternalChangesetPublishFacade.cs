/*
 * Bridges the changeset API to the CMS. Queuing looks up the changeset, starts a background
 * publish and returns the tracking id as a hyphenless Guid. The status call parses that id back,
 * reads the task monitor's record for it and translates it into the API's job state, per-item
 * results and error text. Both methods work synchronously and report a missing changeset or job
 * through the context; otherwise they set context.Result.
 */
namespace Dalnonix.Cms.Service.V1.Internal.Changesets;

using EPiServer.Async;
using EPiServer.Core.Internal;
using EPiServer.DataAbstraction;
using EPiServer.DataAbstraction.Internal;
using EPiServer.Security;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

internal sealed class DefaultInternalChangesetPublishFacade(ProjectRepository projectRepository, BackgroundProjectPublisher backgroundProjectPublisher, TaskMonitor taskMonitor) : IInternalChangesetPublishFacade
{
    /// <summary>
    /// <see cref="Exception.ToString"/> prefixes aggregate (grouped async) exceptions with the
    /// exception's type name, which is plumbing noise for a user-facing error message.
    /// </summary>
    private const string AggregateExceptionPrefix = "System.AggregateException: ";

    /// <inheritdoc />
    public Task QueuePublishJobAsync(PublishInternalChangesetContext context, CancellationToken cancellationToken = default)
    {
        // Only the key is checked for null here. A key that names no changeset is reported through
        // the context rather than thrown.
        ArgumentNullException.ThrowIfNull(context.Key);

        var changeset = projectRepository.Get(context.Key);
        if (changeset is null)
        {
            context.ChangesetNotFound();
            return Task.CompletedTask;
        }

        // No item list: the scope is the whole changeset.
        var publishOptions = ToPublishOptions(context.SkipValidation);
        // Passes Publish as the access level and hands the caller's correlation id through
        // unchanged. The returned token identifies the job for later status calls.
        var trackingToken = backgroundProjectPublisher.StartPublish(
            changeset,
            null,
            AccessLevel.Publish,
            publishOptions,
            context.CorrelationId);

        // "N" writes 32 hex digits without hyphens, the same format GetPublishJobStatusAsync
        // requires when parsing the job key back.
        context.Result = new QueuedPublishJob(trackingToken.Id.ToString("N"));
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task GetPublishJobStatusAsync(PublishChangesetJobStatusContext context, CancellationToken cancellationToken = default)
    {
        // The task lookup below uses only the job key, so the changeset key serves solely as this
        // existence check.
        var changeset = projectRepository.Get(context.ChangesetKey);
        if (changeset is null)
        {
            context.ChangesetNotFound();
            return Task.CompletedTask;
        }

        // A malformed id can never match a task, so it is the same as an unknown one.
        if (!Guid.TryParseExact(context.JobKey, "N", out var trackingId))
        {
            context.JobNotFound();
            return Task.CompletedTask;
        }

        var information = taskMonitor.GetStatus<ProjectPublishTaskResult>(new TrackingToken(trackingId));
        if (information is null)
        {
            // Unknown, or no longer held by the task monitor.
            context.JobNotFound();
            return Task.CompletedTask;
        }

        context.Result = MapToStatus(context.ChangesetKey, context.JobKey, information);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Maps the task monitor's information to the job status: the result is only exposed once
    /// the job has completed, the error message only once it has failed.
    /// </summary>
    private static PublishChangesetJobStatus MapToStatus(string changesetKey, string jobKey, TaskInformation<ProjectPublishTaskResult> information)
    {
        // Any task state other than ran-to-completion, faulted or canceled, such as waiting or
        // running, reads as Running.
        var state = MapState(information.CompletedStatus);

        // Task monitor times are wrapped with a zero offset, so they are treated as UTC. Result is
        // only read when the state is Completed, where the null-forgiving operator assumes the
        // monitor supplied one.
        return new PublishChangesetJobStatus
        {
            JobKey = jobKey,
            ChangesetKey = changesetKey,
            State = state,
            Created = new DateTimeOffset(information.Created, TimeSpan.Zero),

            // While running, there is no completion time yet.
            Completed = state == PublishChangesetJobState.Running
                ? null
                : new DateTimeOffset(information.Completed, TimeSpan.Zero),

            CreatedBy = information.User,
            Result = state == PublishChangesetJobState.Completed ? MapResult(information.Result!) : null,
            ErrorMessage = state == PublishChangesetJobState.Failed ? ExtractErrorMessage(information.Exception) : null,
        };
    }

    /// <summary>
    /// Builds one entry per batch item, with the Guid in hyphenless form and the work version
    /// (WorkID) as an invariant-culture string; for example, 42 becomes "42".
    /// </summary>
    private static PublishChangesetJobResult MapResult(ProjectPublishTaskResult result)
        => new()
        {
            ChangesetStatus = MapChangesetStatus(result.ProjectStatus),
            Items =
                [.. result.Batch.Items.Select(item => new PublishChangesetItemResult
                {
                    Content = item.ContentGuid.ToString("N"),
                    Version = item.ContentLink.WorkID.ToString(CultureInfo.InvariantCulture),
                    Status = MapItemStatus(item.Status),
                    ErrorMessage = item.ErrorMessage,
                })],
        };

    /// <summary>
    /// A batch status outside these three throws instead of being reported as an unknown item
    /// state.
    /// </summary>
    private static PublishChangesetItemStatus MapItemStatus(BatchPublishItemStatus status) => status switch
    {
        BatchPublishItemStatus.Success => PublishChangesetItemStatus.Published,
        BatchPublishItemStatus.Failed => PublishChangesetItemStatus.Failed,
        BatchPublishItemStatus.Cancelled => PublishChangesetItemStatus.Cancelled,
        _ => throw new UnreachableException($"Unexpected BatchPublishItemStatus: {status}"),
    };

    /// <summary>
    /// Maps one to one onto the API's changeset statuses; any other project status throws.
    /// </summary>
    private static ChangesetStatus MapChangesetStatus(ProjectStatus status) => status switch
    {
        ProjectStatus.Active => ChangesetStatus.Active,
        ProjectStatus.Publishing => ChangesetStatus.Publishing,
        ProjectStatus.PublishFailed => ChangesetStatus.PublishFailed,
        ProjectStatus.Published => ChangesetStatus.Published,
        ProjectStatus.DelayedPublished => ChangesetStatus.DelayedPublished,
        ProjectStatus.Reactivating => ChangesetStatus.Reactivating,
        _ => throw new UnreachableException($"Unexpected ProjectStatus: {status}"),
    };

    /// <inheritdoc cref="TaskInformation.CompletedStatus" />
    /// <remarks>
    /// <see cref="TaskStatus.Faulted"/> and <see cref="TaskStatus.Canceled"/> collapse into
    /// <see cref="PublishChangesetJobState.Failed"/>.
    /// </remarks>
    private static PublishChangesetJobState MapState(TaskStatus status) => status switch
    {
        TaskStatus.RanToCompletion => PublishChangesetJobState.Completed,
        TaskStatus.Faulted or TaskStatus.Canceled => PublishChangesetJobState.Failed,
        _ => PublishChangesetJobState.Running,
    };

    /// <summary>
    /// Translates each skip flag into its publish option. Skipping both required properties and
    /// localization requirements yields DoNotValidate | BypassLanguageRestrictions, and no flags
    /// yield None.
    /// </summary>
    private static ProjectPublishOptions ToPublishOptions(SkipValidation skipValidation)
    {
        var options = ProjectPublishOptions.None;
        if (skipValidation.HasFlag(SkipValidation.RequiredProperties))
        {
            options |= ProjectPublishOptions.DoNotValidate;
        }

        if (skipValidation.HasFlag(SkipValidation.LocalizationRequirements))
        {
            options |= ProjectPublishOptions.BypassLanguageRestrictions;
        }

        return options;
    }

    private static string? ExtractErrorMessage(string? exception)
    {
        if (string.IsNullOrEmpty(exception))
        {
            return null;
        }

        // Keeps only the first line, dropping the stack trace and any carriage return.
        // "System.AggregateException: Publish failed\r\n   at ..." becomes "Publish failed", while
        // other exception types keep their type-name prefix.
        var firstLine = exception.Split('\n')[0].TrimEnd('\r');
        return firstLine.StartsWith(AggregateExceptionPrefix, StringComparison.Ordinal)
            ? firstLine[AggregateExceptionPrefix.Length..]
            : firstLine;
    }
}
