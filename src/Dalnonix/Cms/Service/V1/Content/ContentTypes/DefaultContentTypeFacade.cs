/*
 * Reads content types from the CMS's content type repository. A container type that allows no
 * list of types allows every type; an unknown container type allows none.
 */
using Dalnonix.Cms.Contracts.V1.Content;
using Dalnonix.Cms.Service.V1.Models;
using EPiServer.DataAbstraction;
using ContentType = Dalnonix.Cms.Contracts.V1.Content.ContentType;

namespace Dalnonix.Cms.Service.V1.Content.ContentTypes;

internal sealed class DefaultContentTypeFacade(IContentTypeRepository contentTypeRepository) : IContentTypeFacade
{
    /// <summary>
    /// The key is the CMS content type's name.
    /// </summary>
    public Task<ContentType?> GetAsync(string key, CancellationToken cancellationToken = default)
        => Task.FromResult(contentTypeRepository.Load(key) is { } found ? Map(found) : null);

    public Task<IPagedEnumerable<ContentType>> ListAsync(ListContentTypeOptions options, CancellationToken cancellationToken = default)
    {
        // A container type that is given but does not load leaves container null. The filter then
        // matches nothing and the page is empty.
        var container = options.ContainerType is null ? null : contentTypeRepository.Load(options.ContainerType);
        // Filters by container on the CMS names before mapping and by base type after mapping. A
        // type whose Base does not parse maps to a null BaseType, so any base-type filter drops
        // it.
        var types = contentTypeRepository.List()
            .Where(x => options.ContainerType is null || container is not null && Allows(container, x.Name))
            .Select(Map)
            .Where(x => options.BaseType is null || x.BaseType == options.BaseType)
            .ToList();
        // Pages the whole filtered list in memory.
        return Task.FromResult<IPagedEnumerable<ContentType>>(PagedEnumerable.Page(types, options));
    }

    /// Whether content of the type may be created under content of the container type.
    internal static bool Allows(EPiServer.DataAbstraction.ContentType container, string contentType)
        => container.AllowedTypes is null || container.AllowedTypes.Contains(contentType, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Base is parsed ignoring case, so "folder" gives Folder, and a missing or unknown base gives
    /// null. Property types go through Enum.Parse, which throws for any name other than String or
    /// Component. A null ComponentType becomes "".
    /// </summary>
    private static ContentType Map(EPiServer.DataAbstraction.ContentType contentType) => new()
    {
        Key = contentType.Name,
        BaseType = Enum.TryParse<ContentBaseType>(contentType.Base, true, out var baseType) ? baseType : null,
        Properties = contentType.PropertyDefinitions.ToDictionary(
            x => x.Name,
            x => new ContentTypeProperty
            {
                Type = Enum.Parse<PropertyDataType>(x.Type, true),
                ContentType = x.ComponentType ?? "",
                IsLocalized = x.LanguageSpecific,
            },
            StringComparer.OrdinalIgnoreCase),
    };
}
