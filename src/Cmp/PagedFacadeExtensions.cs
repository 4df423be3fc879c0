/*
 * Collects every item from a paged list call by requesting pages of 10,000 in order until a page
 * comes back short. Cancellation is checked before each request.
 */
namespace Dalnonix.Cms.Service.V1.Internal.Cmp;

using Dalnonix.Cms.Service.V1.Models;
using System.Linq;

internal static class PagedFacadeExtensions
{
    public static async Task<List<T>> ListAllAsync<T>(Func<ListOptions, CancellationToken, Task<IPagedEnumerable<T>>> listAsync, CancellationToken cancellationToken)
    {
        var all = new List<T>();
        for (var pageIndex = 0; pageIndex <= 10_000; pageIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var options = new ListOptions { PageIndex = pageIndex, PageSize = 10_000 };
            var page = (await listAsync(options, cancellationToken)).ToList();
            all.AddRange(page);
            // A short page ends the loop. 25,000 items take three calls (10,000, 10,000, 5,000),
            // while exactly 20,000 need a third call that returns nothing.
            if (page.Count < 10_000)
            {
                break;
            }
        }

        return all;
    }
}
