/*
 * Per-item publish outcome built from a batch item: the hyphenless content Guid, the work version
 * and the status, with the error message passed through as reported.
 */
namespace Dalnonix.Cms.Service.V1.Internal.Changesets;

/// <summary>
/// The outcome of publishing one content version in a changeset.
/// </summary>
internal sealed class PublishChangesetItemResult
{
    /// <summary>
    /// The content's Guid, hyphenless.
    /// </summary>
    public required string Content { get; init; }

    /// <summary>
    /// The work version (WorkID) the outcome is about, as a string.
    /// </summary>
    public required string Version { get; init; }

    /// <summary>
    /// Published, Failed or Cancelled, mapped from the batch item's status.
    /// </summary>
    public required PublishChangesetItemStatus Status { get; init; }

    /// <summary>
    /// The error message of the item's publish, if any.
    /// </summary>
    public string? ErrorMessage { get; init; }
}
