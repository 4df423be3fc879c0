/*
 * What a successful create reports back: the new item's draft version, its status, where it was
 * placed, the source it is bound to, and an edit link. CreatedCmpContentResult sends it as the 201
 * body and builds the Location header from Key.
 */
using Dalnonix.Cms.Contracts.V1.Content;

namespace Dalnonix.Cms.Service.V1.Internal.Cmp;

/// What creating content from a blueprint returns.
internal sealed record CmpContent
{
    /// The new content item's key.
    public string Key { get; init; } = "";

    public string ContentType { get; init; } = "";

    /// The resolved destination container's key.
    public string Container { get; init; } = "";

    /// The locale this content was created in.
    public string Locale { get; init; } = "";

    /// The version key the new content's draft is stored under.
    public string Version { get; init; } = "";

    public VersionStatus Status { get; init; }

    public string DisplayName { get; init; } = "";

    public string Changeset { get; init; } = "";

    /// The source the new content is linked to.
    public ContentBinding Binding { get; init; } = default!;

    public string EditUrl { get; init; } = "";
}
