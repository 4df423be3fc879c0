/*
 * Immutable records describing one tree item as returned to callers: identity, placement, type,
 * locale data, sort position and the caller's access on it.
 */
using Dalnonix.Cms.Contracts.V1.Content;

namespace Dalnonix.Cms.Service.V1.Internal.ContentTree;

internal sealed record ContentTreeNode
{
    public string Key { get; init; } = "";
    public string Container { get; init; } = "";
    public string ContentType { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Locale { get; init; } = "";
    public bool HasChildren { get; init; }
    public string PrimaryLocale { get; init; } = "";
    public IReadOnlyList<string> Locales { get; init; } = [];
    public int SortOrder { get; init; }
    public ContentTreeNodeAccess Access { get; init; } = new();
}

internal sealed record ContentTreeNodeAccess
{
    public IReadOnlyList<AccessLevel> Allowed { get; init; } = [];
    /// <summary>
    /// Stays null when the query named no locale; otherwise it reflects that language branch for
    /// the requesting user.
    /// </summary>
    public bool? LocaleEditable { get; init; }
}
