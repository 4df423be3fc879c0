/*
 * Lists the blueprints, meaning content templates, that can be created from a source content type,
 * for a caller that reads them as CmpBlueprint records. It starts from the type bindings whose
 * From matches one of the source types, and keeps only target types the container node allows.
 * It then matches the blueprint list against those types, adds each type's base type and source
 * type, and returns the requested page. A thumbnail link carrying the
 * current principal's preview token is added only for blueprints the repository reports as having
 * a thumbnail.
 */
using Dalnonix.Cms.Contracts.V1.Content;
using Dalnonix.Cms.Service.V1.Content;
using Dalnonix.Cms.Service.V1.Content.Blueprints;
using Dalnonix.Cms.Service.V1.Content.ContentTypeBindings;
using Dalnonix.Cms.Service.V1.Content.ContentTypes;
using Dalnonix.Cms.Service.V1.Models;
using EPiServer.DataAbstraction;
using EPiServer.Security;
using EPiServer.Web.Routing;
using Blueprint = Dalnonix.Cms.Contracts.V1.Content.Blueprint;
using ContentType = Dalnonix.Cms.Contracts.V1.Content.ContentType;

namespace Dalnonix.Cms.Service.V1.Internal.Cmp;

internal sealed class DefaultCmpBlueprintFacade : ICmpBlueprintFacade
{
    private readonly IContentTypeBindingFacade contentTypeBindingFacade;
    private readonly IContentFacade contentFacade;
    private readonly IContentTypeFacade contentTypeFacade;
    private readonly IBlueprintFacade blueprintFacade;
    private readonly IBlueprintRepository blueprintRepository;
    private readonly IPreviewTokenService previewTokenService;
    private readonly IPrincipalAccessor principalAccessor;

    public DefaultCmpBlueprintFacade(
        IContentTypeBindingFacade contentTypeBindingFacade,
        IContentFacade contentFacade,
        IContentTypeFacade contentTypeFacade,
        IBlueprintFacade blueprintFacade,
        IBlueprintRepository blueprintRepository,
        IPreviewTokenService previewTokenService,
        IPrincipalAccessor principalAccessor)
    {
        this.contentTypeBindingFacade = contentTypeBindingFacade;
        this.contentFacade = contentFacade;
        this.contentTypeFacade = contentTypeFacade;
        this.blueprintFacade = blueprintFacade;
        this.blueprintRepository = blueprintRepository;
        this.previewTokenService = previewTokenService;
        this.principalAccessor = principalAccessor;
    }

    /// <summary>
    /// Builds a map from target content type to source type, narrows it, then keeps only blueprints
    /// whose ContentType is a key in that map, so every later lookup by ContentType finds an entry.
    /// </summary>
    public async Task ListAsync(
        CmpBlueprintQueryContext context,
        CancellationToken cancellationToken = default)
    {
        if (context.ForSourceTypes.Count == 0)
        {
            context.MissingSourceType();
            return;
        }

        var container = context.Container;
        if (!string.IsNullOrEmpty(container) && !ContentKey.TryParseToGuid(container, out _))
        {
            context.MalformedContainer();
            return;
        }

        var bindings = await contentTypeBindingFacade.ListAllAsync(x =>
                context.ForSourceTypes.Contains(x.From, StringComparer.OrdinalIgnoreCase), cancellationToken);
        var targetContentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var binding in bindings)
        {
            // Each value is the source type the binding came from; bindings with the same To,
            // compared ignoring case, collapse into one key, the last one's source type winning.
            targetContentTypes[binding.To] = binding.From;
        }

        // A null container leaves creatable null, which turns off the container filter, while a
        // container that resolves to nothing gives an empty set and an empty result.
        var creatable = string.IsNullOrEmpty(container)
            ? null
            : await ListCreatableContentTypesAsync(container, cancellationToken);

        if (targetContentTypes.Count == 0 || creatable?.Count == 0)
        {
            context.Empty();
            return;
        }

        if (creatable is not null)
        {
            var notCreatable = targetContentTypes.Keys
                .Where(x => !creatable.Contains(x))
                .ToList();
            foreach (var contentType in notCreatable)
            {
                targetContentTypes.Remove(contentType);
            }
        }

        var blueprints = await blueprintFacade.ListAsync(new ListBlueprintOptions(), cancellationToken);

        // Holds null for types the content type facade cannot find, so BaseType can be null on
        // returned items.
        var baseTypes = new Dictionary<string, ContentBaseType?>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in targetContentTypes.Keys)
        {
            var contentType = await contentTypeFacade.GetAsync(key, cancellationToken);
            baseTypes[key] = contentType?.BaseType;
        }

        // Reads the full repository on a thread-pool task and keeps only the IDs of entries that
        // have a thumbnail, for fast lookup per blueprint.
        var withThumbnail = (await Task.Run(() => blueprintRepository.List(), cancellationToken))
            .Where(x => x.Thumbnail is not null)
            .Select(x => x.ID)
            .ToHashSet();
        string? GetPreviewToken() => previewTokenService.TryGetPreviewToken(principalAccessor.Principal, out var token) ? token : null;
        // Lazy means the token is asked for at most once, and only if some blueprint passes the
        // first two thumbnail checks.
        var previewToken = new Lazy<string?>(GetPreviewToken);

        var items = blueprints
            .Where(x => targetContentTypes.ContainsKey(x.ContentType))
            .Select(x => new CmpBlueprint
            {
                Key = x.Key,
                DisplayName = x.DisplayName,
                ContentType = x.ContentType,
                BaseType = baseTypes[x.ContentType],
                SourceType = targetContentTypes[x.ContentType],
                ThumbnailUrl = GetThumbnailUrl(x.Key, withThumbnail, previewToken)
            })
            .ToList();

        // The total counts every matching blueprint; the result holds the requested page of them.
        context.Result = PagedEnumerable.Page(items, context.Options);
    }

    /// <summary>
    /// Uses the node's content type to list every content type allowed under it, across all pages,
    /// and returns their keys ignoring case; a missing node gives an empty set.
    /// </summary>
    private async Task<HashSet<string>> ListCreatableContentTypesAsync(string container, CancellationToken cancellationToken)
    {
        var node = await contentFacade.GetNodeAsync(container, AcceptResource.Node, cancellationToken);
        if (node is null)
        {
            return [];
        }

        var contentTypes = await PagedFacadeExtensions.ListAllAsync<ContentType>(
            (options, ct) => contentTypeFacade.ListAsync(new ListContentTypeOptions(null, node.ContentType)
                {
                    PageIndex = options.PageIndex,
                    PageSize = options.PageSize
                }, ct),
            cancellationToken);

        return contentTypes.Select(x => x.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For key "0f8e…" in 32-hex "N" form with a thumbnail and a token "a b", the result ends in
    /// "thumbnail?&lt;param&gt;=a%20b"; any failed check gives "".
    /// </summary>
    private static string GetThumbnailUrl(string key, HashSet<Guid> withThumbnail, Lazy<string?> previewToken) =>
        Guid.TryParseExact(key, "N", out var guid) && withThumbnail.Contains(guid)
        && previewToken.Value is { } token
            ? $"/_internal/blueprints/{guid:N}/thumbnail?{RoutingConstants.PreviewTokenParameter}={Uri.EscapeDataString(token)}"
            : "";
}
