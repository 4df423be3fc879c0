/*
 * Content types: one by its key (its name), or a page of them, narrowed to a base type and to the
 * types that content of a container's type allows under it.
 */
using Dalnonix.Cms.Contracts.V1.Content;
using Dalnonix.Cms.Service.V1.Models;

namespace Dalnonix.Cms.Service.V1.Content.ContentTypes;

internal sealed class ListContentTypeOptions(ContentBaseType? baseType, string? containerType) : ListOptions
{
    public ContentBaseType? BaseType => baseType;

    public string? ContainerType => containerType;
}

internal interface IContentTypeFacade
{
    Task<ContentType?> GetAsync(string key, CancellationToken cancellationToken = default);

    Task<IPagedEnumerable<ContentType>> ListAsync(ListContentTypeOptions options, CancellationToken cancellationToken = default);
}
