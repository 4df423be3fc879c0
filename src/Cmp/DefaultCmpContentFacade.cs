/*
 * Creates a content item or a new locale version of an existing item for a CMP task, and files the
 * saved version under a changeset keyed by the task id. The create and validate entry points both
 * go through ResolveAsync first. It checks the model, access, the content type (from the blueprint
 * for a new item, from the existing item otherwise), a locale collision and the type binding, and
 * it writes nothing. CreateAsync then saves through the content facade, reads the saved version
 * back to describe it, and makes sure the task's changeset and its item exist. Any failure after
 * saving leads to RollBack, which deletes the whole item or only the new version through the
 * repositories, and records a further problem if that removal fails too.
 */
using System.ComponentModel.DataAnnotations;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Security;
using EPiServer.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Dalnonix.Cms.Contracts.V1.Content;
using Dalnonix.Cms.Service.V1.Content;
using Dalnonix.Cms.Service.V1.Content.Blueprints;
using Dalnonix.Cms.Service.V1.Content.ContentTypeBindings;
using Dalnonix.Cms.Service.V1.Content.ContentTypes;
using Dalnonix.Cms.Service.V1.Content.Changesets;
using Dalnonix.Cms.Service.V1.Models;
using ContentData = Dalnonix.Cms.Contracts.V1.Content.ContentData;
using ContentVersion = Dalnonix.Cms.Contracts.V1.Content.ContentVersion;
using PropertyData = Dalnonix.Cms.Contracts.V1.Content.PropertyData;
using PropertyDataType = Dalnonix.Cms.Contracts.V1.Content.PropertyDataType;
using VersionStatus = Dalnonix.Cms.Contracts.V1.Content.VersionStatus;

namespace Dalnonix.Cms.Service.V1.Internal.Cmp;

// <inheritdoc cref="ICmpContentFacade" />
internal sealed class DefaultCmpContentFacade : ICmpContentFacade
{
    /// <summary>
    /// The constructor sets these once. The facades report their results through context objects,
    /// while the two repositories and the link mapper are used directly, only for source lookup and
    /// rollback.
    /// </summary>
    private IContentFacade contentFacade;
    private IBlueprintFacade blueprintFacade;
    private IContentTypeBindingFacade contentTypeBindingFacade;
    private IContentTypeFacade contentTypeFacade;
    private IChangesetFacade changesetFacade;
    private IChangesetItemFacade changesetItemFacade;
    /// <summary>
    /// Used twice during resolution: first against the existing target (null for a new item), then
    /// against the resolved content type.
    /// </summary>
    private CmpAccessPreflight accessPreflight;
    private IContentRepository contentRepository;
    private IContentVersionRepository contentVersionRepository;
    private IPermanentLinkMapper permanentLinkMapper;
    private ILogger<DefaultCmpContentFacade> logger;

    /// <summary>
    /// The source recorded on every changeset this class creates for a task.
    /// </summary>
    private const string CmpChangesetSource = "CMP";

    public DefaultCmpContentFacade(
        IContentFacade contentFacade,
        IBlueprintFacade blueprintFacade,
        IContentTypeBindingFacade contentTypeBindingFacade,
        IContentTypeFacade contentTypeFacade,
        IChangesetFacade changesetFacade,
        IChangesetItemFacade changesetItemFacade,
        CmpAccessPreflight accessPreflight,
        IContentRepository contentRepository,
        IContentVersionRepository contentVersionRepository,
        IPermanentLinkMapper permanentLinkMapper,
        ILogger<DefaultCmpContentFacade> logger)
    {
        // None of the injected dependencies is checked for null here.
        this.contentFacade = contentFacade;
        this.blueprintFacade = blueprintFacade;
        this.contentTypeBindingFacade = contentTypeBindingFacade;
        this.contentTypeFacade = contentTypeFacade;
        this.changesetFacade = changesetFacade;
        this.changesetItemFacade = changesetItemFacade;
        this.accessPreflight = accessPreflight;
        this.contentRepository = contentRepository;
        this.contentVersionRepository = contentVersionRepository;
        this.permanentLinkMapper = permanentLinkMapper;
        this.logger = logger;
    }

    // <inheritdoc/>
    public async Task CreateAsync(CmpContentCommandContext context, CancellationToken cancellationToken = default)
    {
        // Resolving validates the request and the existing state; nothing is written while this
        // resolves, so stopping here needs no rollback.
        var (resolveSucceeded, resolved) = await ResolveAsync(context, cancellationToken);
        // Only the resolved request decides whether to go on. A null result ends the call whether
        // or not resolution succeeded, and whatever ResolveAsync recorded stays on the context.
        if (resolved is null)
        {
            return;
        }

        // IsNewItem is true exactly when no node exists for the key. In that case a new item is
        // created with its initial version; otherwise a version in the requested locale is added
        // to the existing item.
        SavedVersion? saved = resolved.IsNewItem
            ? await CreateNewItemAsync(context, resolved, cancellationToken)
            : await CreateLanguageBranchAsync(context, resolved, cancellationToken);

        // A null result means the save reported problems or returned no version string. Those
        // outcomes were already copied onto the context, and no rollback is attempted.
        if (saved is null)
        {
            return;
        }

        CmpContent created;
        bool filed;
        // Describing and filing both run after the version exists, so an exception from either
        // must lead to removing it again. DescribeAsync throws when the saved version cannot be
        // read back.
        try
        {
            created = await DescribeAsync(saved, resolved, cancellationToken);
            filed = await TryFileInChangesetAsync(context, saved, cancellationToken);
        }
        catch (Exception exception)
        {
            // When rollback succeeds, the original exception is rethrown unchanged. When it fails,
            // RollBack has already logged and added an error, so the filing failure is logged here
            // and the call ends with a problem rather than an exception.
            if (RollBack(context, saved))
            {
                throw;
            }

            logger.CmpFilingFailed(exception, saved.Key, saved.Version, context.Input.TaskId);
            LeftContentBehind(context);
            return;
        }

        // A false result from filing means its problems are already on the context. The saved
        // version is removed, and only a failed removal adds the extra problem about content left
        // behind.
        if (!filed)
        {
            if (!RollBack(context, saved))
            {
                LeftContentBehind(context);
            }

            return;
        }

        // Result is set only on full success. Changeset equals the task id because filing uses the
        // task id as the changeset key, and the edit URL is built from the described key, locale
        // and version.
        context.Result = created with
        {
            Changeset = context.Input.TaskId,
            EditUrl = CmpEditUrl.Create(created.Key, created.Locale, created.Version),
        };
    }

    // <inheritdoc/>
    public async Task ValidateCreateAsync(CmpContentValidateCommandContext context, CancellationToken cancellationToken = default)
    {
        // A failed resolution leaves the request unevaluated; a resolution that yields no request
        // (its problems already recorded) still counts as evaluated.
        var (resolveSucceeded, resolved) = await ResolveAsync(context, cancellationToken);
        if (!resolveSucceeded)
        {
            return;
        }

        if (resolved is null)
        {
            context.Evaluated = true;
            return;
        }

        // Evaluated comes from the content facade's own validation of the item or version that
        // CreateAsync would save; nothing is saved on this path.
        context.Evaluated = resolved.IsNewItem
            ? await ValidateNewItemAsync(context, resolved, cancellationToken)
            : await ValidateLanguageBranchAsync(context, resolved, cancellationToken);
    }

    // Checks the request and determines what processing it maps to, recording a problem if it
    // cannot. Returns whether resolution completed without a problem plus the resolved request.
    // A successful resolution that yields no request (field-level problems already recorded)
    // means nothing further may be processed, but the request itself was processed.
    private async Task<(bool Succeeded, ResolvedRequest? Resolved)> ResolveAsync(CmpContentCommandContext context, CancellationToken cancellationToken)
    {
        var input = context.Input;

        // A model that fails validation stops resolution at once and counts as not succeeded.
        if (!context.ValidateModel())
        {
            return (false, null);
        }

        // An unusable task id is recorded but does not stop resolution, so other field problems
        // are collected in the same pass. The HasProblems check near the end still keeps the
        // request from going on.
        if (!input.HasUsableTaskId())
        {
            context.Required("taskId", "The 'taskId' field must start with an alphanumerical character and only contain alphanumerical characters, hyphen or underscore, because it is used as the changeset key.");
        }

        // The lookup uses the requested key, and the absence of a node is the only thing that
        // makes the request a new item.
        var existing = await contentFacade.GetNodeAsync(input.Key, AcceptResource.None, cancellationToken);
        var isNewItem = existing is null;

        // Access is checked before any blueprint or binding lookup. The preflight receives null
        // here for a new item.
        if (!accessPreflight.CheckTarget(context, existing))
        {
            return (false, null);
        }

        // The null-forgiving use of existing is backed by isNewItem being false only when existing
        // is non-null.
        var contentType = isNewItem
            ? await ResolveContentTypeFromBlueprintAsync(context, cancellationToken)
            : await ResolveContentTypeFromExistingAsync(context, existing!, cancellationToken);

        // A null content type means its problem is already recorded: a missing or unknown
        // blueprint, or a container or blueprint that conflicts with the existing item. Resolution
        // still counts as completed.
        if (contentType is null)
        {
            return (true, null);
        }

        // Checked once the content type is known.
        if (!accessPreflight.CheckContentType(context, contentType))
        {
            return (false, null);
        }

        // Adding a locale the item already has is refused, and the match ignores case. For
        // example, an item with locales en and de rejects a request for EN.
        if (!isNewItem && existing!.Locales.Contains(input.Locale, StringComparer.OrdinalIgnoreCase))
        {
            await ReportLocaleExistsAsync(context, existing, cancellationToken);
            return (true, null);
        }

        // Only an existing item without the requested locale reaches this point. A non-empty
        // container or blueprint has already been checked against the item, so it is reported as
        // not applicable even when it matched.
        if (!isNewItem)
        {
            ReportInapplicableFields(context);
        }

        // The binding lookup also fills in the input's source locale when the source is known.
        var binding = await ResolveBindingAsync(context, contentType, cancellationToken);
        if (binding is null)
        {
            return (true, null);
        }

        // Catches problems recorded without stopping, such as an unusable task id, a missing
        // container next to a found blueprint, or fields that are not applicable.
        if (context.HasProblems)
        {
            return (true, null);
        }

        // The existing content's container, or the requested container for a new item.
        return (true, new ResolvedRequest(isNewItem, contentType, binding, existing?.Container ?? input.Container));
    }

    // Resolves the content type for a new item from its blueprint, recording any missing field
    // or unknown blueprint. Returns null when the content type cannot be determined.
    private async Task<string?> ResolveContentTypeFromBlueprintAsync(CmpContentCommandContext context, CancellationToken cancellationToken)
    {
        var input = context.Input;

        // Both fields are checked before anything returns, so a request missing both gets both
        // problems reported.
        if (string.IsNullOrEmpty(input.Blueprint))
        {
            context.Required("blueprint", "The 'blueprint' field is required when the content does not already exist.");
        }

        if (string.IsNullOrEmpty(input.Container))
        {
            context.Required("container", "The 'container' field is required when the content does not already exist.");
        }

        // A missing container alone does not stop the blueprint lookup; only a missing blueprint
        // does.
        if (string.IsNullOrEmpty(input.Blueprint))
        {
            return null;
        }

        var blueprint = await blueprintFacade.GetAsync(input.Blueprint, cancellationToken);
        if (blueprint is null)
        {
            context.BlueprintNotFound(input.Blueprint);
            return null;
        }

        // An empty display name falls back to the blueprint's display name.
        context.DisplayName = input.DisplayName.Length > 0 ? input.DisplayName : blueprint.DisplayName;

        return blueprint.ContentType;
    }

    // Resolves the content type for an existing item. A differing container or blueprint is
    // reported as a key conflict, and the display name defaults to the current value.
    private async Task<string?> ResolveContentTypeFromExistingAsync(CmpContentCommandContext context, ContentNode existing, CancellationToken cancellationToken)
    {
        var input = context.Input;

        // An empty container means the client left it out and matches any item. Otherwise it must
        // equal the existing container, ignoring case.
        if (!string.IsNullOrEmpty(input.Container) && !string.Equals(input.Container, existing.Container, StringComparison.OrdinalIgnoreCase))
        {
            context.ContentKeyConflict("container", $"The content item with the key '{input.Key}' already exists under the container "
                + $"'{existing.Container}', not under '{input.Container}'.");
            return null;
        }

        if (!string.IsNullOrEmpty(input.Blueprint))
        {
            var blueprint = await blueprintFacade.GetAsync(input.Blueprint, cancellationToken);
            // An unknown blueprint is not a conflict here. Only a found blueprint whose content
            // type differs from the item's is reported.
            if (blueprint is not null && !string.Equals(blueprint.ContentType, existing.ContentType, StringComparison.OrdinalIgnoreCase))
            {
                context.ContentKeyConflict("blueprint", $"The content item with the key '{input.Key}' already exists with the content type "
                    + $"'{existing.ContentType}', which the blueprint '{input.Blueprint}' does not create.");
                return null;
            }
        }

        // Kept on the context because BuildLanguageBranchAsync later copies the master version's
        // localized properties and composition.
        context.MasterVersion = await GetMasterVersionAsync(existing, cancellationToken);
        // Without a requested name or a master version, the display name becomes empty.
        context.DisplayName = input.DisplayName.Length > 0 ? input.DisplayName : (context.MasterVersion?.DisplayName ?? "");

        return existing.ContentType;
    }

    // Reports the fields that do not apply because the content item already exists.
    private static void ReportInapplicableFields(CmpContentCommandContext context)
    {
        var input = context.Input;

        if (!string.IsNullOrEmpty(input.Container))
        {
            context.NotApplicable("container", $"The 'container' field does not apply because the content item with the key '{input.Key}' already exists.");
        }

        if (!string.IsNullOrEmpty(input.Blueprint))
        {
            context.NotApplicable("blueprint", $"The 'blueprint' field does not apply because the content item with the key '{input.Key}' already exists.");
        }
    }

    // The version a new language branch is based on. Published version preferred, otherwise the
    // first version in any state.
    private async Task<ContentVersion?> GetMasterVersionAsync(ContentNode existing, CancellationToken cancellationToken)
    {
        // The second query runs only when the first finds no published version, because ??
        // evaluates its right side only on null.
        return await GetLatestVersionAsync(existing, [VersionStatus.Published], cancellationToken)
            ?? await GetLatestVersionAsync(existing, [], cancellationToken);
    }

    private async Task<ContentVersion?> GetLatestVersionAsync(ContentNode existing, List<VersionStatus> statuses, CancellationToken cancellationToken)
    {
        // Asks for a single entry of the item. The property pattern adds a locale filter only when
        // PrimaryLocale is non-null and has at least one character.
        var listContext = new ContentVersionListQueryContext
        {
            Key = existing.Key,
            Locales = existing is { PrimaryLocale.Length: > 0 } primary
                ? [primary.PrimaryLocale]
                : [],
            Statuses = statuses,
            Options = new ListOptions { PageSize = 1 },
        };

        await contentFacade.ListVersionsAsync(listContext, cancellationToken);

        // The result is null when the item has no version matching the filter.
        return listContext.Result.FirstOrDefault();
    }

    // Reports that the item already has a content version in the requested locale, naming the
    // version filed in this task's changeset when there is one, otherwise a version in that locale.
    private async Task ReportLocaleExistsAsync(CmpContentCommandContext context, ContentNode existing, CancellationToken cancellationToken)
    {
        // The lambda receives list options and a token, lists the items of the changeset keyed by
        // the task id, and hands each result back to ListAllAsync.
        var items = await PagedFacadeExtensions.ListAllAsync<ChangesetItem>(
            async (options, ct) =>
            {
                var itemListContext = new ChangesetItemListQueryContext
                {
                    Key = context.Input.TaskId,
                    Options = options,
                };
                await changesetItemFacade.ListAsync(itemListContext, ct);
                return itemListContext.Result;
            },
            cancellationToken);

        // First cannot fail here, because this runs only after the same case-insensitive Contains
        // check in ResolveAsync matched. It reports the locale as the item stores it, not as it
        // was requested.
        var locale = existing.Locales.First(x => string.Equals(x, context.Input.Locale, StringComparison.OrdinalIgnoreCase));
        var filed = items.FirstOrDefault(x =>
            string.Equals(x.Content, existing.Key, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.Locale, context.Input.Locale, StringComparison.OrdinalIgnoreCase));

        // A version already filed for this item and locale in the task's changeset is reported
        // with the task id as its changeset.
        if (filed is not null)
        {
            context.ContentLocaleExists(existing.Key, locale, filed.Version, context.Input.TaskId);
            return;
        }

        // Otherwise the first version listed in the requested locale is named.
        var versionListContext = new ContentVersionListQueryContext()
        {
            Key = existing.Key,
            Locales = [context.Input.Locale],
            Options = new ListOptions { PageSize = 1 },
        };
        await contentFacade.ListVersionsAsync(versionListContext, cancellationToken);

        // If that list is empty, the version is an empty string, and the changeset is always empty
        // on this path.
        context.ContentLocaleExists(existing.Key, locale, versionListContext.Result.FirstOrDefault()?.Version ?? "", "");
    }

    // Finds the binding from the source type to the target content type and checks that it
    // covers the requested locale, recording a problem when it does not.
    private async Task<ContentBinding?> ResolveBindingAsync(CmpContentCommandContext context, string contentType, CancellationToken cancellationToken)
    {
        var input = context.Input;
        // The source locale is resolved only when the source key maps to a known item. Otherwise
        // the input keeps whatever SourceLocale it already had.
        if (IsSourceKnown(input))
        {
            input.SourceLocale = await ResolveSourceLocaleAsync(input, cancellationToken);
        }

        var bindings = await contentTypeBindingFacade.GetAllAsync(cancellationToken);
        // The first binding whose From matches the source type and whose To matches the content
        // type wins, both compared ignoring case.
        var resolved = bindings.FirstOrDefault(x =>
            string.Equals(x.From, input.SourceType, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.To, contentType, StringComparison.OrdinalIgnoreCase));

        var binding = resolved?.Binding;
        // No match and a match with an empty binding are treated alike: no binding maps the
        // source type to the content type.
        if (binding is not { Count: > 0 })
        {
            context.BindingNotFound(input.SourceType, contentType);
            return null;
        }

        // The requested locale must be one of the binding's keys, compared the way the binding's
        // own lookup compares them.
        if (!binding.ContainsKey(input.Locale))
        {
            context.NotApplicable("locale", $"The binding from '{input.SourceType}' to '{contentType}' does not cover the locale '{input.Locale}'.");
            return null;
        }

        // The created content is linked to its source, in the locale it is taken from.
        return binding with { Source = input.SourceKey, SourceLocale = input.SourceLocale };
    }

    // The source's locale matching the requested one, otherwise its primary locale; empty when
    // the source is not found or has no locales.
    private async Task<string> ResolveSourceLocaleAsync(NewCmpContent input, CancellationToken cancellationToken)
    {
        // For example, with a source whose locales are en and de, a request for de yields de, and
        // a request for fr yields the source's primary locale.
        var source = await contentFacade.GetNodeAsync(input.SourceKey, AcceptResource.None, cancellationToken);
        if (source is null || source.Locales.Count == 0)
        {
            return "";
        }

        return source.Locales.Contains(input.Locale, StringComparer.OrdinalIgnoreCase) ? input.Locale : source.PrimaryLocale;
    }

    private async Task<SavedVersion?> CreateNewItemAsync(CmpContentCommandContext context, ResolvedRequest resolved, CancellationToken cancellationToken)
    {
        var createContext = new ContentCreateCommandContext
        {
            Input = BuildNewContent(context, resolved),
        };

        await contentFacade.CreateAsync(createContext, cancellationToken);

        // A missing version counts as failure even without problems, because the version string is
        // what filing and rollback need.
        if (createContext.HasProblems || string.IsNullOrEmpty(createContext.Version))
        {
            // The source check is passed as a delegate, so it is not evaluated here.
            context.ApplyContentOutcomes(createContext, () => IsSourceKnown(context.Input));
            return null;
        }

        return new SavedVersion(context.Input.Key, createContext.Version);
    }

    private async Task<SavedVersion?> CreateLanguageBranchAsync(CmpContentCommandContext context, ResolvedRequest resolved, CancellationToken cancellationToken)
    {
        // Building the branch may query the content type, and component types recursively, before
        // the version is created.
        var createContext = new ContentVersionCreateCommandContext
        {
            Key = context.Input.Key,
            Input = await BuildLanguageBranchAsync(context, resolved, cancellationToken),
        };

        await contentFacade.CreateVersionAsync(createContext, cancellationToken);

        if (createContext.HasProblems || string.IsNullOrEmpty(createContext.Version))
        {
            context.ApplyContentOutcomes(createContext, () => IsSourceKnown(context.Input));
            return null;
        }

        return new SavedVersion(context.Input.Key, createContext.Version);
    }

    private async Task<CmpContent> DescribeAsync(SavedVersion saved, ResolvedRequest resolved, CancellationToken cancellationToken)
    {
        // Throwing routes CreateAsync into its rollback path, since the version exists but cannot
        // be described.
        var version = await contentFacade.GetVersionAsync(saved.Key, saved.Version, cancellationToken)
            ?? throw new InvalidOperationException($"Version '{saved.Version}' of the content with key '{saved.Key}' could not be loaded after it was saved.");

        return Map(version, resolved);
    }

    private async Task<bool> ValidateNewItemAsync(CmpContentValidateCommandContext context, ResolvedRequest resolved, CancellationToken cancellationToken)
    {
        var validateContext = new ContentValidateCommandContext
        {
            Input = BuildNewContent(context, resolved),
        };

        // Validation goes to the facade method matching the one CreateNewItemAsync would call.
        await contentFacade.ValidateCreateAsync(validateContext, cancellationToken);

        // Outcomes are applied whether or not validation found problems. The create path applies
        // them only on failure.
        context.ApplyContentOutcomes(validateContext, () => IsSourceKnown(context.Input));
        return validateContext.Evaluated;
    }

    private async Task<bool> ValidateLanguageBranchAsync(CmpContentValidateCommandContext context, ResolvedRequest resolved, CancellationToken cancellationToken)
    {
        var validateContext = new ContentVersionValidateCommandContext
        {
            Key = context.Input.Key,
            Input = await BuildLanguageBranchAsync(context, resolved, cancellationToken),
        };

        await contentFacade.ValidateVersionAsync(validateContext, cancellationToken);

        context.ApplyContentOutcomes(validateContext, () => IsSourceKnown(context.Input));
        return validateContext.Evaluated;
    }

    // Whether the source key identifies any content item.
    private bool IsSourceKnown(NewCmpContent input) =>
        ContentKey.TryParseToGuid(input.SourceKey, out var key) && permanentLinkMapper.Find(key) is not null;

    // The new content item: the target key under its content type and the requested container,
    // with an initial version in the requested locale. The display name was already resolved from
    // the blueprint during resolution.
    private static NewContent BuildNewContent(CmpContentCommandContext context, ResolvedRequest resolved)
    {
        // Container is the requested one, which resolution requires to be non-empty for a new
        // item. Blueprint is passed along with the content type resolved from it.
        var input = context.Input;
        return new NewContent
        {
            Key = input.Key,
            ContentType = resolved.ContentType,
            Container = input.Container,
            Blueprint = input.Blueprint,
            InitialVersion = new ContentVersion
            {
                Key = input.Key,
                Locale = input.Locale,
                DisplayName = context.DisplayName,
                Binding = resolved.Binding,
            },
        };
    }

    // The language branch version to create on an existing item: the requested key, locale and
    // display name, with the master version's localized properties and its composition.
    private async Task<ContentVersion> BuildLanguageBranchAsync(CmpContentCommandContext context, ResolvedRequest resolved, CancellationToken cancellationToken)
        => new()
        {
            Key = context.Input.Key,
            Locale = context.Input.Locale,
            DisplayName = context.DisplayName,
            Properties = context.MasterVersion is { } master
                ? await GetLocalizedPropertiesAsync(resolved.ContentType, master.Properties, cancellationToken)
                : new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase),
            Composition = context.MasterVersion?.Composition,
            Binding = resolved.Binding,
        };

    // The language branch must not be a copy of the master version, the contents of which may be
    // localized in the master language. Only the language-specific properties are copied over.
    // Properties the content type does not declare are copied over. Nested components are
    // filtered by their own content type.
    private async Task<Dictionary<string, PropertyData>> GetLocalizedPropertiesAsync(string contentTypeKey, IDictionary<string, PropertyData> properties, CancellationToken cancellationToken)
    {
        // Without a content type definition, nothing can be filtered, so every property is copied
        // with case-insensitive keys.
        var contentType = await contentTypeFacade.GetAsync(contentTypeKey, cancellationToken);
        if (contentType is null)
        {
            return new Dictionary<string, PropertyData>(properties, StringComparer.OrdinalIgnoreCase);
        }

        // Keys compare case-insensitively. A property given twice under different casing keeps the
        // later value.
        var localized = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in properties)
        {
            // Properties the content type does not declare are always kept as they are.
            if (!contentType.Properties.TryGetValue(key, out var definition))
            {
                localized[key] = value;
            }
            else if (definition.Type == PropertyDataType.Component && value.Value is ContentData content)
            {
                // A component property is rebuilt whether or not it is itself marked localized.
                // Its binding is kept, and its inner properties are filtered by the component's
                // declared content type. A component value that is not ContentData falls through
                // to the localized check.
                localized[key] = new PropertyData
                {
                    Value = new ContentData
                    {
                        Binding = content.Binding,
                        Properties = await GetLocalizedPropertiesAsync(definition.ContentType, content.Properties, cancellationToken),
                    },
                };
            }
            else if (definition.IsLocalized)
            {
                // Declared properties that are not localized are left out of the branch entirely.
                localized[key] = value;
            }
        }

        return localized;
    }

    // The created version as the CMP client sees it, with the request's binding as a fallback.
    private static CmpContent Map(ContentVersion version, ResolvedRequest resolved)
        => new()
        {
            Key = version.Key,
            ContentType = version.ContentType,
            Container = resolved.Container,
            Locale = version.Locale,
            Version = version.Version,
            Status = version.Status,
            DisplayName = version.DisplayName,
            Binding = version.Binding ?? resolved.Binding,
        };

    // Files the created version as an item of the task's changeset.
    private async Task<bool> TryFileInChangesetAsync(CmpContentCommandContext context, SavedVersion created, CancellationToken cancellationToken)
    {
        // The task id doubles as the changeset key, which is why resolution requires it to be
        // usable.
        var taskId = context.Input.TaskId;

        // With no changeset, the item is not attempted, and the problems are already on the
        // context.
        if (!await TryEnsureChangesetAsync(context, taskId, cancellationToken))
        {
            return false;
        }

        var stepContext = new ChangesetItemCreateCommandContext
        {
            Key = taskId,
            Input = new ()
            {
                Content = created.Key,
                Version = created.Version,
            },
        };

        // The item refers to the saved version by key and version only; no locale is passed.
        await changesetItemFacade.CreateAsync(stepContext, cancellationToken);

        if (stepContext.HasProblems)
        {
            // The item's problems are copied to the context, and the caller then removes the saved
            // version.
            context.ApplyOutcomes(stepContext);
            return false;
        }

        return true;
    }

    // Ensures a changeset for the task exists; lookup first, then create. Loses a creation race
    // to another task gracefully and records the problem the creation produced when no changeset
    // exists afterwards.
    private async Task<bool> TryEnsureChangesetAsync(CmpContentCommandContext context, string taskId, CancellationToken cancellationToken)
    {
        // A changeset already filed under the task id is reused as it is.
        if (await changesetFacade.GetAsync(taskId, cancellationToken) is not null)
        {
            return true;
        }

        // The key and display name are both the task id, and the source marks it as created by
        // this class.
        var createContext = new CreateCommandContext<Contracts.V1.Content.Changeset>
        {
            Input = new () { Key = taskId, DisplayName = taskId, Source = CmpChangesetSource },
        };

        await changesetFacade.CreateAsync(createContext, cancellationToken);

        // A creation without problems is trusted without a second lookup.
        if (!createContext.HasProblems)
        {
            return true;
        }

        // The creation problems may be just that the changeset was created concurrently by
        // another task. The content and its work item still may go on to be filed only when
        // there in fact is a changeset for this task, otherwise their filing would fail too.
        if (await changesetFacade.GetAsync(taskId, cancellationToken) is not null)
        {
            return true;
        }

        // The creation problems are copied to the context only when a second lookup still finds no
        // changeset.
        context.ApplyOutcomes(createContext);

        return false;
    }

    private static void LeftContentBehind(CmpContentCommandContext context)
    {
        // Called only after RollBack returned false, so the rollback's own error is also on the
        // context next to this request-level problem, which names no field.
        context.Problem(
            null,
            "The request failed after the content was created, and the created content could not be removed again.",
            500);
    }

    // Removes the created version again: the whole item when it is its only version, otherwise
    // just that version. Records a problem and returns false when the removal fails.
    private bool RollBack(CmpContentCommandContext context, SavedVersion created)
    {
        try
        {
            // A version that cannot be resolved throws into the catch below, so it is reported
            // like any failed removal.
            var link = ResolveVersionLink(created)
                ?? throw new InvalidOperationException($"Unable to resolve version '{created.Version}' of the content with key '{created.Key}' for removal.");

            // A new item has only this one version, so the item itself is deleted. A branch added
            // to an item with other versions removes just the new version.
            if (HasOnlyOneVersion(link))
            {
                // AccessLevel.NoAccess means no access right is required for the delete, so
                // removal does not depend on the caller's rights to the item.
                contentRepository.Delete(link.ToReferenceWithoutVersion(), true, AccessLevel.NoAccess);
            }
            else
            {
                contentVersionRepository.Delete(link, AccessLevel.NoAccess);
            }

            return true;
        }
        catch (Exception exception)
        {
            // The failure is logged and turned into an error on the key field. The exception is
            // not rethrown, so callers branch on the return value.
            logger.CmpRollbackFailed(exception, created.Key, created.Version, context.Input.TaskId);
            context.AddError(
                $"The request failed after the content with key '{created.Key}' was created, and removing it again also failed. It may need to be removed manually.",
                "key");
            return false;
        }
    }

    // `created` only carries key and version, which is what CMP references are built from.
    private ContentReference? ResolveVersionLink(SavedVersion created) =>
        ContentKey.TryParseToGuid(created.Key, out var key)
        && int.TryParse(created.Version, out var version)
        && permanentLinkMapper.Find(key)?.ContentReference is { } reference
            ? new ContentReference(reference.ID, version, reference.ProviderName)
            : null;

    /// <summary>
    /// Asks for at most two versions starting at index 0, because two are enough to tell. For
    /// example, one version gives 1 &lt;= 1, so the whole item is deleted.
    /// </summary>
    private bool HasOnlyOneVersion(ContentReference link) =>
        contentVersionRepository
            .List(new VersionFilter { ContentLink = link.ToReferenceWithoutVersion() }, 0, 2, out _)
            .Count() <= 1;

    /// <summary>
    /// Carries what later steps need: whether to create an item or a branch, the content type and
    /// binding resolved once, and the container reported back to the client.
    /// </summary>
    private sealed record ResolvedRequest(bool IsNewItem, string ContentType, ContentBinding Binding, string Container);

    /// <summary>
    /// Identifies the saved version by the strings the facades return. RollBack parses Key as a
    /// GUID and Version as an integer.
    /// </summary>
    private sealed record SavedVersion(string Key, string Version);
}
