/*
 * The version already standing where new content would go. CmpContentCommandContext attaches it to
 * a 409 problem as the "existing" extension, so the caller can open it with EditUrl.
 */
using System.Text.Json.Serialization;

namespace Dalnonix.Cms.Service.V1.Internal.Cmp;

/// The version that is already standing where the content would have gone, attached to the error so the caller can be taken to it.
internal sealed record CmpExistingContent
{
    /// The content item the clashing version belongs to.
    public required string Key { get; init; }

    public required string Version { get; init; }

    /// Left out when there is no changeset.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Changeset { get; init; }

    public required string EditUrl { get; init; }
}
