/*
 * A blueprint as the list endpoint returns it: its Key is what a create request passes back as
 * `blueprint`, and the other fields describe the content type, base type, source type and
 * thumbnail it produces.
 */
using Dalnonix.Cms.Contracts.V1.Content;
namespace Dalnonix.Cms.Service.V1.Internal.Cmp;

/// A blueprint a CMP user can create content from.
///
/// `Key` is the value to pass as `blueprint` when creating.
internal sealed record CmpBlueprint
{
    public string Key { get; init; } = "";

    public string DisplayName { get; init; } = "";

    public string ContentType { get; init; } = "";

    public ContentBaseType? BaseType { get; init; }

    public string SourceType { get; init; } = "";

    public string ThumbnailUrl { get; init; } = "";
}
