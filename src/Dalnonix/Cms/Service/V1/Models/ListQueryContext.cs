/*
 * Paging: the page a list request asks for, a page of results with the total count, and the
 * context of a list query, answered as 200 with its page.
 */
using Dalnonix.Cms.Service.V1.Problems;
using Microsoft.AspNetCore.Mvc;

namespace Dalnonix.Cms.Service.V1.Models;

internal class ListOptions
{
    public int PageIndex { get; set; }

    public int PageSize { get; set; } = 100;
}

internal interface IPagedEnumerable<out T> : IEnumerable<T>
{
    int PageIndex { get; }

    int PageSize { get; }

    int TotalCount { get; }
}

internal sealed class PagedEnumerable<T>(IReadOnlyList<T> items, int pageIndex, int pageSize, int totalCount) : IPagedEnumerable<T>
{
    public int PageIndex => pageIndex;

    public int PageSize => pageSize;

    public int TotalCount => totalCount;

    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

internal static class PagedEnumerable
{
    /// <param name="items">The items of the page itself.</param>
    public static PagedEnumerable<T> Create<T>(IEnumerable<T> items, int pageIndex, int pageSize, int totalCount)
        => new([.. items], pageIndex, pageSize, totalCount);

    /// The requested page of all the items.
    public static PagedEnumerable<T> Page<T>(IReadOnlyCollection<T> all, ListOptions options)
        => Create(all.Skip(options.PageIndex * options.PageSize).Take(options.PageSize), options.PageIndex, options.PageSize, all.Count);
}

/// A page as the API answers it.
internal sealed record Page<T>(IReadOnlyList<T> Items, int PageIndex, int PageSize, int TotalCount);

internal class ListQueryContext<T> : OperationContext
{
    public ListOptions Options { get; init; } = new();

    public IPagedEnumerable<T> Result { get; set; } = default!;

    protected override IActionResult CreateDefaultResult()
        => new OkObjectResult(new Page<T>([.. Result], Result.PageIndex, Result.PageSize, Result.TotalCount));
}
