namespace Dalnonix.Cms.Service.V1.Internal.Changesets;

using System.Collections.Generic;

/// <summary>
/// Final outcomes of a completed publish job (<see cref="PublishChangesetJobStatus.Result"/>).
/// A failed job carries no result, only <see cref="PublishChangesetJobStatus.ErrorMessage"/>.
/// </summary>
internal sealed class PublishChangesetJobResult
{
    /// <summary>
    /// The changeset's status once the job finished.
    /// </summary>
    public required ChangesetStatus ChangesetStatus { get; init; }

    /// <summary>
    /// One entry per item the job processed.
    /// </summary>
    public IReadOnlyList<PublishChangesetItemResult>? Items { get; init; }
}
