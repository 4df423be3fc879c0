/*
 * Content items and versions kept by the CMS. A new item must have an unused key, a container that
 * allows its content type, an enabled locale and, when it is bound to a source, a content type
 * binding to its type and (for a CMS source type) a source of that type. A blueprint's property
 * values seed the new item. A new version adds a locale the item lacks, under the same rules for
 * locale and binding. Saved versions are drafts; the checks alone run for validation.
 */
using System.Globalization;
using Dalnonix.Cms.Contracts.V1.Content;
using Dalnonix.Cms.Extensions;
using Dalnonix.Cms.Service.V1.Content.ContentTypeBindings;
using Dalnonix.Cms.Service.V1.Content.ContentTypes;
using Dalnonix.Cms.Service.V1.Models;
using Dalnonix.Cms.Service.V1.Problems;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Microsoft.AspNetCore.Http;
using ContentVersion = Dalnonix.Cms.Contracts.V1.Content.ContentVersion;
using PropertyData = Dalnonix.Cms.Contracts.V1.Content.PropertyData;
using StoredStatus = EPiServer.Core.VersionStatus;
using VersionStatus = Dalnonix.Cms.Contracts.V1.Content.VersionStatus;

namespace Dalnonix.Cms.Service.V1.Content;

/// <summary>
/// Create, CreateVersion and the two Validate methods run the same checks, which record errors on
/// the context. Only the create methods go on to Save a draft when no problem was recorded.
/// </summary>
internal sealed class DefaultContentFacade(
    IContentRepository contentRepository,
    IContentVersionRepository contentVersionRepository,
    IPermanentLinkMapper permanentLinkMapper,
    IContentTypeRepository contentTypeRepository,
    ILanguageBranchRepository languageBranchRepository,
    IBlueprintRepository blueprintRepository,
    IContentTypeBindingFacade contentTypeBindingFacade) : IContentFacade
{
    /// <summary>
    /// Prefixes error field names for the new item's first version, for example
    /// "initialVersion.locale" or "initialVersion.binding.source".
    /// </summary>
    private const string InitialVersionPrefix = "initialVersion.";

    /// A source type with this prefix names a source outside the CMS, which is not checked here.
    private const string GraphSourceTypePrefix = "graph:";

    public Task<ContentNode?> GetNodeAsync(string key, AcceptResource accept, CancellationToken cancellationToken = default)
        => Task.FromResult(GetNode(key, accept));

    public async Task CreateAsync(ContentCreateCommandContext context, CancellationToken cancellationToken = default)
    {
        var input = context.Input;
        // A null container means the checks recorded a problem on the context, so nothing is
        // saved.
        if (await CheckNewAsync(context, input, cancellationToken) is not { } container)
        {
            return;
        }

        // The result is ignored because CheckNewAsync already rejected a key that does not parse.
        ContentKey.TryParseToGuid(input.Key, out var guid);
        // The blueprint is not checked. A blueprint key that does not parse or matches no
        // blueprint just seeds nothing.
        var blueprint = ContentKey.TryParseToGuid(input.Blueprint, out var blueprintId)
            ? blueprintRepository.List().FirstOrDefault(x => x.ID == blueprintId)
            : null;
        var item = new ContentItem
        {
            ContentGuid = guid,
            ParentLink = container.ContentLink.ToReferenceWithoutVersion(),
            ContentTypeName = input.ContentType,
            // The new item inherits the container's access rights.
            ACL = container.ACL,
        };
        // Stores the new draft's WorkID, as a string, on the context.
        context.Version = Save(item, input.InitialVersion, blueprint?.Property);
    }

    public async Task CreateVersionAsync(ContentVersionCreateCommandContext context, CancellationToken cancellationToken = default)
    {
        // A null master means the item was not found or a check failed. Either way the problem is
        // already on the context.
        if (await CheckNewLocaleAsync(context, context.Key, context.Input, cancellationToken) is not { } master)
        {
            return;
        }

        // Copies the master's identity, parent, type and access rights, and drops the version.
        // Save then adds a version of the existing item rather than a new item.
        var item = new ContentItem
        {
            ContentLink = master.ContentLink.ToReferenceWithoutVersion(),
            ContentGuid = master.ContentGuid,
            ParentLink = master.ParentLink,
            ContentTypeName = master.ContentTypeName,
            ACL = master.ACL,
        };
        // No blueprint seed here: the version's values come only from the request.
        context.Version = Save(item, context.Input, null);
    }

    public async Task ValidateCreateAsync(ContentValidateCommandContext context, CancellationToken cancellationToken = default)
    {
        await CheckNewAsync(context, context.Input, cancellationToken);
        // Marks the create as evaluated even when checks failed. The recorded errors carry the
        // outcome.
        context.Evaluated = true;
    }

    /// An item that does not exist leaves the version unevaluated.
    public async Task ValidateVersionAsync(ContentVersionValidateCommandContext context, CancellationToken cancellationToken = default)
    {
        // Passing checks return the master, giving true. A failed rule goes through Reject, which
        // adds an error, so that also gives true.
        context.Evaluated = await CheckNewLocaleAsync(context, context.Key, context.Input, cancellationToken) is not null || context.ErrorCount > 0;
    }

    /// <summary>
    /// Compares WorkID strings exactly, so "7" matches but "07" does not.
    /// </summary>
    public Task<ContentVersion?> GetVersionAsync(string key, string version, CancellationToken cancellationToken = default)
        => Task.FromResult(ListVersions(key).FirstOrDefault(x => x.ContentLink.WorkID.ToString(CultureInfo.InvariantCulture) == version) is { } found
            ? Map(found)
            : null);

    public Task ListVersionsAsync(ContentVersionListQueryContext context, CancellationToken cancellationToken = default)
    {
        var options = context.Options;
        // Draft statuses are translated to the stored CheckedOut status through ToStored.
        var filter = new VersionFilter
        {
            ContentLink = FindLink(context.Key),
            Languages = context.Locales,
            Statuses = [.. context.Statuses.Select(ToStored)],
        };
        var total = 0;
        // An unknown key gives an empty page with a total of 0. Otherwise it skips PageIndex ×
        // PageSize versions, so page 2 of size 10 starts after 20.
        var versions = filter.ContentLink is null
            ? []
            : contentVersionRepository.List(filter, options.PageIndex * options.PageSize, options.PageSize, out total).Select(Map).ToList();
        context.Result = PagedEnumerable.Create(versions, options.PageIndex, options.PageSize, total);
        return Task.CompletedTask;
    }

    /// Returns the container when the new item passes every check.
    private async Task<ContentItem?> CheckNewAsync(OperationContext context, NewContent input, CancellationToken cancellationToken)
    {
        // Checks do not stop at the first failure, so key, container, type and version errors are
        // all collected on one context.
        if (!ContentKey.TryParseToGuid(input.Key, out var guid))
        {
            Reject(context, "key", $"The key '{input.Key}' is not a content key.");
        }
        else if (permanentLinkMapper.Find(guid) is not null)
        {
            // A key already mapped to content is a 409 conflict rather than a 400.
            Reject(context, "key", $"A content item with the key '{input.Key}' already exists.", "ContentKeyConflict", StatusCodes.Status409Conflict);
        }

        var container = Load(input.Container);
        var contentType = contentTypeRepository.Load(input.ContentType);
        if (container is null)
        {
            Reject(context, "container", $"Unable to find a container with the key '{input.Container}'.");
        }

        if (contentType is null)
        {
            Reject(context, "contentType", $"Unable to find the content type '{input.ContentType}'.");
        }
        else if (container is not null && !(contentTypeRepository.Load(container.ContentTypeName) is { } containerType && DefaultContentTypeFacade.Allows(containerType, contentType.Name)))
        {
            Reject(context, "contentType", $"The container '{input.Container}' does not allow content of the type '{input.ContentType}'.", "InvalidOperation");
        }

        // Runs even after earlier failures, so version errors are reported together with item
        // errors.
        await CheckVersionAsync(context, InitialVersionPrefix, input.ContentType, input.InitialVersion, cancellationToken);
        return context.HasProblems ? null : container;
    }

    /// Returns the item's master version when the version in a new locale passes every check.
    private async Task<ContentItem?> CheckNewLocaleAsync(OperationContext context, string key, ContentVersion input, CancellationToken cancellationToken)
    {
        // AcceptResource.None makes system content count as not found here.
        if (GetNode(key, AcceptResource.None) is not { } node || Load(key) is not { } master)
        {
            context.NotFound($"Unable to find a content item with the key '{key}'.");
            return null;
        }

        // Locales are compared ignoring case, so "EN" already exists when the item has "en".
        if (node.Locales.Contains(input.Locale, StringComparer.OrdinalIgnoreCase))
        {
            Reject(context, "locale", $"The content item with the key '{key}' already has a version in the locale '{input.Locale}'.", "ContentLocaleExists", StatusCodes.Status409Conflict);
        }

        // The empty prefix makes field names plain, such as "locale" or "binding.source".
        await CheckVersionAsync(context, "", node.ContentType, input, cancellationToken);
        return context.HasProblems ? null : master;
    }

    private async Task CheckVersionAsync(OperationContext context, string prefix, string contentType, ContentVersion version, CancellationToken cancellationToken)
    {
        // The locale must parse to a culture and have a language branch that is enabled. An
        // unknown or disabled locale gives the same error.
        if (!CultureInfoExtensions.TryGet(version.Locale, out var culture) || languageBranchRepository.Load(culture) is not { Enabled: true })
        {
            Reject(context, prefix + "locale", $"The locale '{version.Locale}' is not enabled.");
        }

        if (version.Binding is not { } binding)
        {
            return;
        }

        var bindings = await contentTypeBindingFacade.GetAllAsync(cancellationToken);
        // Matches the binding by its key and by its target type, both ignoring case. A binding
        // that exists but targets another type fails the same way.
        var contentTypeBinding = bindings.FirstOrDefault(x =>
            string.Equals(x.Key, binding.ContentTypeBinding, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.To, contentType, StringComparison.OrdinalIgnoreCase));
        if (contentTypeBinding is null)
        {
            Reject(context, prefix + "binding.contentTypeBinding", $"No content type binding '{binding.ContentTypeBinding}' maps to the content type '{contentType}'.");
            return;
        }

        // Sources outside the CMS are neither looked up nor type-checked.
        if (contentTypeBinding.From.StartsWith(GraphSourceTypePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The source must be a non-system item whose type equals the binding's From type, ignoring
        // case.
        var source = GetNode(binding.Source, AcceptResource.None);
        if (source is null)
        {
            Reject(context, prefix + "binding.source", $"Unable to find a source with the key '{binding.Source}'.");
        }
        else if (!string.Equals(source.ContentType, contentTypeBinding.From, StringComparison.OrdinalIgnoreCase))
        {
            Reject(context, prefix + "binding", $"The source '{binding.Source}' is of the type '{source.ContentType}', not '{contentTypeBinding.From}'.");
        }
    }

    private static void Reject(OperationContext context, string field, string detail, string? code = null, int status = StatusCodes.Status400BadRequest)
    {
        context.AddError(detail, field, null, code);
        // With no code given, the problem code is "ValidationFailed" with status 400.
        context.ProblemIfNone(code ?? "ValidationFailed", null, status);
    }

    /// Saves the version as a draft, its properties over the seed values, and returns its version.
    private string Save(ContentItem item, ContentVersion version, IDictionary<string, object?>? seed)
    {
        item.Name = version.DisplayName;
        // Normalises the locale's spelling, so "EN-us" is stored as "en-US". The checks have
        // already ensured the name parses.
        item.Language = new CultureInfo(version.Locale).Name;
        // CheckedOut is what Map reports as Draft.
        item.Status = StoredStatus.CheckedOut;
        item.Binding = version.Binding;
        item.Composition = version.Composition;
        // Seed values are written first. The request's values then replace any with the same name,
        // and a request value of null is written as null.
        foreach (var (name, value) in seed ?? new Dictionary<string, object?>())
        {
            item.Property[name] = value;
        }

        foreach (var (name, property) in version.Properties)
        {
            item.Property[name] = property.Value;
        }

        return contentRepository.Save(item).WorkID.ToString(CultureInfo.InvariantCulture);
    }

    private ContentNode? GetNode(string key, AcceptResource accept)
    {
        // System content is hidden unless the caller accepts Node. A key that does not parse gives
        // no node.
        if (!ContentKey.TryParseToGuid(key, out var guid) || (!accept.HasFlag(AcceptResource.Node) && SystemContent.AllGuids.Contains(guid)))
        {
            return null;
        }

        var versions = ListVersions(key);
        if (versions.Count == 0)
        {
            return null;
        }

        // The oldest version is in the item's primary locale.
        var first = versions[^1];
        return new ContentNode
        {
            Key = ContentKey.FormatAsKey(guid),
            Container = first.ParentLink is { } parent && contentRepository.TryGet<ContentItem>(parent, out var container) ? ContentKey.FormatAsKey(container.ContentGuid) : "",
            ContentType = first.ContentTypeName,
            Locales = [.. versions.Select(x => x.Language).Distinct(StringComparer.OrdinalIgnoreCase)],
            PrimaryLocale = first.Language,
        };
    }

    private ContentReference? FindLink(string key)
        => ContentKey.TryParseToGuid(key, out var guid) ? permanentLinkMapper.Find(guid)?.ContentReference : null;

    private ContentItem? Load(string key)
        => FindLink(key) is { } link && contentRepository.TryGet<ContentItem>(link, out var item) ? item : null;

    /// Newest first.
    private List<ContentItem> ListVersions(string key)
        => FindLink(key) is { } link ? [.. contentVersionRepository.List(new VersionFilter { ContentLink = link }, 0, int.MaxValue, out _)] : [];

    /// <summary>
    /// Any stored status other than Published or PreviouslyPublished is reported as Draft. A
    /// binding stored as another type is dropped.
    /// </summary>
    private static ContentVersion Map(ContentItem item) => new()
    {
        Key = ContentKey.FormatAsKey(item.ContentGuid),
        ContentType = item.ContentTypeName,
        Locale = item.Language,
        Version = item.ContentLink.WorkID.ToString(CultureInfo.InvariantCulture),
        Status = item.Status switch
        {
            StoredStatus.Published => VersionStatus.Published,
            StoredStatus.PreviouslyPublished => VersionStatus.PreviouslyPublished,
            _ => VersionStatus.Draft,
        },
        DisplayName = item.Name,
        Binding = item.Binding as ContentBinding,
        Properties = item.Property.ToDictionary(x => x.Key, x => new PropertyData { Value = x.Value }, StringComparer.OrdinalIgnoreCase),
        Composition = item.Composition,
    };

    /// <summary>
    /// Draft maps to CheckedOut, so filtering on Draft finds only checked-out versions.
    /// </summary>
    private static StoredStatus ToStored(VersionStatus status) => status switch
    {
        VersionStatus.Published => StoredStatus.Published,
        VersionStatus.PreviouslyPublished => StoredStatus.PreviouslyPublished,
        _ => StoredStatus.CheckedOut,
    };
}
