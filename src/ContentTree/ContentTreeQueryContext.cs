/*
 * Query input for one tree request, carrying the parent key and locale, plus helpers that set an
 * empty page, a not-found result or a 400 problem naming the bad locale.
 */
using Microsoft.AspNetCore.Http;
using Dalnonix.Cms.Service.V1.Models;

namespace Dalnonix.Cms.Service.V1.Internal.ContentTree;

internal sealed class ContentTreeQueryContext : ListQueryContext<ContentTreeNode>
{
    public string? Parent { get; init; }
    public string? Locale { get; init; }

    public void Empty() => Result = PagedEnumerable.Empty<ContentTreeNode>();

    public void ParentNotFound() => NotFound($"Unable to find a content item with the key '{Parent}'.");

    public void InvalidLocale() => Problem(
        "InvalidModel",
        $"The locale '{Locale}' is malformed or unknown.",
        StatusCodes.Status400BadRequest);
}
