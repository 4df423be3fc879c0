/*
 * Builds one page of a content tree for the current principal. It validates the optional locale
 * and parent, pools the parent's exposable, readable children, slices the requested page and maps
 * each item to a node with a has-children flag. Locale and parent failures are recorded on the
 * query context, and the method then returns early without a result. The same LoaderOptions,
 * principal and exposability rule drive the parent check, the pool and the child probe. All work
 * is synchronous, so the returned task is always already completed.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.Security;
using EPiServer.DataAbstraction;
using EPiServer.Web;
using Dalnonix.Cms.Service.V1.Models;

namespace Dalnonix.Cms.Service.V1.Internal.ContentTree;

internal sealed class DefaultContentTreeFacade : IContentTreeFacade
{
    /// <summary>
    /// Number of children loaded per probe call when deciding HasChildren for one item.
    /// </summary>
    private const int HasChildrenProbeBatchSize = 10;

    private readonly IContentRepository _contentRepository;
    private readonly IPermanentLinkMapper _permanentLinkMapper;
    private readonly IContentAccessEvaluator _contentAccessEvaluator;
    private readonly ILanguageBranchRepository _languageBranchRepository;
    private readonly IPrincipalAccessor _principalAccessor;
    private readonly ContentTreeNodeMapper _nodeMapper;

    public DefaultContentTreeFacade(
        IContentRepository contentRepository,
        IPermanentLinkMapper permanentLinkMapper,
        IContentAccessEvaluator contentAccessEvaluator,
        ILanguageBranchRepository languageBranchRepository,
        IPrincipalAccessor principalAccessor,
        ContentTreeNodeMapper nodeMapper)
    {
        _contentRepository = contentRepository;
        _permanentLinkMapper = permanentLinkMapper;
        _contentAccessEvaluator = contentAccessEvaluator;
        _languageBranchRepository = languageBranchRepository;
        _principalAccessor = principalAccessor;
        _nodeMapper = nodeMapper;
    }

    // Pool all exposable readable children, slice the requested page,
    // then per-result probe children in batches of 10 for HasChildren.
    public Task GetTreeAsync(ContentTreeQueryContext context, CancellationToken cancellationToken = default)
    {
        var principal = _principalAccessor.Principal;
        System.Globalization.CultureInfo? culture = null;
        var hasLocale = !string.IsNullOrEmpty(context.Locale);

        // Stays null without a locale; otherwise it is true only if the branch is enabled and the
        // principal may edit it, and the same value is shared by every node.
        bool? localeEditable = default;
        if (hasLocale)
        {
            if (!Dalnonix.Cms.Extensions.CultureInfoExtensions.TryGet(context.Locale, out culture))
            {
                context.InvalidLocale();
                return Task.CompletedTask;
            }

            // A well-formed culture with no language branch gets the same 400 problem as a
            // malformed one.
            var languageBranch = _languageBranchRepository.Load(culture);
            if (languageBranch is null)
            {
                context.InvalidLocale();
                return Task.CompletedTask;
            }

            localeEditable = languageBranch.Enabled && languageBranch.QueryEditAccessRights(principal);
        }

        // culture is null exactly when hasLocale is false, and BuildLoaderOptions reads it only in
        // the other case.
        var loaderOptions = BuildLoaderOptions(hasLocale, culture!);

        ContentReference parentReference;
        string wireParent;
        // No parent means the root page, and nodes then get an empty Container.
        if (string.IsNullOrEmpty(context.Parent))
        {
            parentReference = ContentReference.RootPage;
            wireParent = string.Empty;
        }
        else
        {
            var parentGuid = default(Guid);
            if (!Dalnonix.Cms.Contracts.V1.Content.ContentKey.TryParseToGuid(context.Parent, ref parentGuid))
            {
                context.ParentNotFound();
                return Task.CompletedTask;
            }

            var parentLink = _permanentLinkMapper.Find(parentGuid)?.ContentReference;
            // Unknown, deleted, system or unreadable parents all yield the same not-found result.
            if (parentLink is null || !IsValidParent(parentLink, loaderOptions, principal))
            {
                context.ParentNotFound();
                return Task.CompletedTask;
            }

            parentReference = parentLink;
            wireParent = context.Parent;
        }

        // Every child is pooled before slicing so that TotalCount counts only exposable, readable
        // items, at the cost of loading and checking all of the parent's children.
        var pool = new List<(IContent Content, EPiServer.Security.AccessLevel Access)>();
        foreach (var child in _contentRepository.GetChildren<IContent>(parentReference, loaderOptions))
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!IsExposable(child))
            {
                continue;
            }

            var access = _contentAccessEvaluator.GetAccessLevel(child, principal);
            if (!access.HasFlag(AccessLevel.Read))
            {
                continue;
            }

            pool.Add((child, access));
        }

        // The pool size passed as the third argument becomes the TotalCount of the result.
        var sliced = pool.SlicePage(
            context.Options.PageSize,
            context.Options.PageIndex,
            pool.Count);

        var nodes = new List<ContentTreeNode>();
        foreach (var (content, access) in sliced)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var hasReadableChildren = HasReadableChildren(
                content.ContentLink,
                loaderOptions,
                principal,
                cancellationToken);

            nodes.Add(_nodeMapper.MapToPublic(
                content,
                wireParent,
                access,
                hasReadableChildren,
                localeEditable));
        }

        context.Result = PagedEnumerable.Create(nodes, sliced.PageIndex, sliced.PageSize, sliced.TotalCount);
        return Task.CompletedTask;
    }

    private bool IsValidParent(
        ContentReference link,
        LoaderOptions options,
        System.Security.Principal.IPrincipal principal)
    {
        return _contentRepository.TryGet<IContent>(link, options, out var content)
            && IsExposable(content)
            && _contentAccessEvaluator.GetAccessLevel(content, principal).HasFlag(AccessLevel.Read);
    }

    /// <summary>
    /// Returns true at the first exposable child the principal can read, loading children in pages
    /// of HasChildrenProbeBatchSize from startIndex. Example: with 23 children and none readable,
    /// batches at 0, 10 and 20 return 10, 10 and 3 items, and the short third batch ends the loop
    /// with false.
    /// </summary>
    private bool HasReadableChildren(
        ContentReference link,
        LoaderOptions options,
        System.Security.Principal.IPrincipal principal,
        CancellationToken cancellationToken)
    {
        var startIndex = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var batch = _contentRepository
                .GetChildren<IContent>(link, options, startIndex, HasChildrenProbeBatchSize)
                .ToList();

            foreach (var child in batch)
            {
                if (!IsExposable(child))
                {
                    continue;
                }

                if (_contentAccessEvaluator.GetAccessLevel(child, principal).HasFlag(AccessLevel.Read))
                {
                    return true;
                }
            }

            // A short batch means the list is exhausted; a parent with exactly 10 unreadable
            // children costs one more call that returns an empty batch.
            if (batch.Count < HasChildrenProbeBatchSize)
            {
                return false;
            }

            startIndex += HasChildrenProbeBatchSize;
        }
    }

    /// <summary>
    /// Null, deleted and SystemContent.AllGuids items are hidden from the pool, the parent check
    /// and the probe alike.
    /// </summary>
    private static bool IsExposable(IContent? content) =>
        content is not null
        && !content.IsDeleted
        && !Dalnonix.Cms.Service.V1.Content.SystemContent.AllGuids.Contains(content.ContentGuid);

    /// <summary>
    /// Without a locale, items load in their master language; with one, the requested culture is
    /// loaded with fallback to master.
    /// </summary>
    private static LoaderOptions BuildLoaderOptions(bool hasLocale, System.Globalization.CultureInfo culture)
    {
        if (!hasLocale)
        {
            var options = new LoaderOptions();
            options.Add(LanguageLoaderOption.MasterLanguage());
            return options;
        }

        var localeOptions = new LoaderOptions();
        localeOptions.Add(LanguageLoaderOption.FallbackWithMaster(culture));
        return localeOptions;
    }
}
