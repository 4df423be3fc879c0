/*
 * Turns a loaded content item, plus the access and child facts the tree facade computed for it,
 * into a ContentTreeNode. Content-type names come from the content type repository, and access
 * flags are translated by AccessLevelMapper.
 */
using System.Globalization;
using Dalnonix.Cms.Contracts.V1.Content;
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace Dalnonix.Cms.Service.V1.Internal.ContentTree;

internal sealed class ContentTreeNodeMapper
{
    private readonly IContentTypeRepository _contentTypeRepository;
    private readonly AccessLevelMapper _accessLevelMapper;

    public ContentTreeNodeMapper(
        IContentTypeRepository contentTypeRepository,
        AccessLevelMapper accessLevelMapper)
    {
        _contentTypeRepository = contentTypeRepository;
        _accessLevelMapper = accessLevelMapper;
    }

    public ContentTreeNode MapToPublic(
        IContent content,
        string container,
        EPiServer.Security.AccessLevel effectiveAccess,
        bool hasChildren,
        bool? localeEditable)
    {
        // Content that is not ILocalizable gets an empty Locale, PrimaryLocale and Locales list
        // rather than failing. Likewise, an unknown content type gives an empty ContentType, and
        // non-page content gets a SortOrder of 0.
        var localizable = content as ILocalizable;
        return new ContentTreeNode
        {
            Key = ContentKey.FormatAsKey(content.ContentGuid),
            Container = container,
            ContentType = _contentTypeRepository.Load(content.ContentTypeID)?.Name ?? string.Empty,
            DisplayName = content.Name,
            Locale = localizable?.Language?.Name ?? string.Empty,
            HasChildren = hasChildren,
            PrimaryLocale = localizable?.MasterLanguage?.Name ?? string.Empty,
            Locales = localizable is not null
                ? [.. localizable.ExistingLanguages.Select((CultureInfo l) => l.Name)]
                : [],
            SortOrder = (content as PageData)?.SortIndex ?? 0,
            Access = new ContentTreeNodeAccess
            {
                Allowed = _accessLevelMapper.MapToPublic(effectiveAccess),
                LocaleEditable = localeEditable,
            },
        };
    }
}
