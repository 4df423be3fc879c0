/*
 * Carries the blueprint list request to the facade and brings back its outcome. The facade reads
 * the source types and container from it, then either sets a result, calls Empty for a page with
 * no entries, or records a model error naming the query parameter at fault.
 */
using System.Collections.Generic;
using Dalnonix.Cms.Service.V1.Models;
namespace Dalnonix.Cms.Service.V1.Internal.Cmp;

internal sealed class CmpBlueprintQueryContext : ListQueryContext<CmpBlueprint>
{
    /// The `forSourceType` parameter; consumed by the facade.
    public List<string> ForSourceTypes { get; init; } = [];

    /// The `container` parameter; consumed by the facade.
    public string? Container { get; init; }

    /// Sets the result to an empty page, for a condition that matches nothing.
    public void Empty()
    {
        // Keeps the requested page index and size, so an empty answer still describes the page
        // that was asked for, with a total count of zero.
        Result = PagedEnumerable.Create(new CmpBlueprint[] { }, Options.PageIndex, Options.PageSize, 0);
    }

    public void MissingSourceType()
    {
        AddModelError("The 'forSourceType' query parameter is required.", "forSourceType");
    }

    public void MalformedContainer()
    {
        AddModelError("The 'container' query parameter must be a content key.", "container");
    }
}
