/*
 * Keeps changesets as the CMS's projects: a changeset's key is the project's key, and an item is a
 * project item naming a content version by its content link and locale.
 */
using System.Globalization;
using Dalnonix.Cms.Contracts.V1.Content;
using Dalnonix.Cms.Service.V1.Models;
using Dalnonix.Cms.Service.V1.Problems;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Microsoft.AspNetCore.Http;

namespace Dalnonix.Cms.Service.V1.Content.Changesets;

internal sealed class DefaultChangesetFacade(ProjectRepository projectRepository) : IChangesetFacade
{
    /// <summary>
    /// A project with no Source gives an empty Source rather than null.
    /// </summary>
    public Task<Changeset?> GetAsync(string key, CancellationToken cancellationToken = default)
        => Task.FromResult(projectRepository.Get(key) is { } project
            ? new Changeset { Key = project.Key, DisplayName = project.Name, Source = project.Source ?? "" }
            : null);

    public Task CreateAsync(CreateCommandContext<Changeset> context, CancellationToken cancellationToken = default)
    {
        var input = context.Input;
        // TryAdd returning false is treated as a key conflict. New projects always start as
        // Active.
        if (projectRepository.TryAdd(new Project { Key = input.Key, Name = input.DisplayName, Source = input.Source, Status = ProjectStatus.Active }))
        {
            // The result is the input exactly as given.
            context.Result = input;
            return Task.CompletedTask;
        }

        // Records the error on the "key" field, then a 409 problem coded ChangesetKeyConflict.
        context.AddError($"A changeset with the key '{input.Key}' already exists.", "key", null, "ChangesetKeyConflict");
        context.ProblemIfNone("ChangesetKeyConflict", null, StatusCodes.Status409Conflict);
        return Task.CompletedTask;
    }
}

internal sealed class DefaultChangesetItemFacade(ProjectRepository projectRepository, IPermanentLinkMapper permanentLinkMapper, IContentLoader contentLoader) : IChangesetItemFacade
{
    public Task CreateAsync(ChangesetItemCreateCommandContext context, CancellationToken cancellationToken = default)
    {
        var input = context.Input;
        // An unknown changeset answers 404 before the item's content or version is looked at.
        if (projectRepository.Get(context.Key) is null)
        {
            context.NotFound($"Unable to find a changeset with the key '{context.Key}'.");
            return Task.CompletedTask;
        }

        // Each step must succeed. The key must parse, and the version must be plain digits
        // (NumberStyles.None, so "12" passes but " 12" and "-1" fail). The Guid must map to a
        // permanent link, and that item's ID combined with the version as WorkID must load. Every
        // failure gives the same 400 on the "version" field.
        if (!ContentKey.TryParseToGuid(input.Content, out var guid)
            || !int.TryParse(input.Version, NumberStyles.None, CultureInfo.InvariantCulture, out var version)
            || permanentLinkMapper.Find(guid) is not { } map
            || !contentLoader.TryGet<ContentItem>(new ContentReference(map.ContentReference.ID, version), out var content))
        {
            context.AddError($"Unable to find version '{input.Version}' of the content with the key '{input.Content}'.", "version", null, "NotFound");
            context.ProblemIfNone("NotFound", null, StatusCodes.Status400BadRequest);
            return Task.CompletedTask;
        }

        // The locale comes from the loaded version, not from the request. The stored link keeps
        // the version number.
        projectRepository.AddItem(context.Key, new ProjectItem(guid, content.ContentLink, content.Language));
        // Echoes the request's content key and version strings, with the locale that was found.
        context.Result = new ChangesetItem { Content = input.Content, Locale = content.Language, Version = input.Version };
        return Task.CompletedTask;
    }

    public Task ListAsync(ChangesetItemListQueryContext context, CancellationToken cancellationToken = default)
    {
        // An unknown changeset yields an empty page, not a 404.
        var items = projectRepository.Get(context.Key) is null
            ? []
            : projectRepository.ListItems(context.Key).Select(x => new ChangesetItem
            {
                Content = ContentKey.FormatAsKey(x.ContentGuid),
                Locale = x.Language,
                Version = x.ContentLink.WorkID.ToString(CultureInfo.InvariantCulture),
            }).ToList();
        // Builds the full list first, then lets PagedEnumerable.Page apply the request's paging.
        context.Result = PagedEnumerable.Page(items, context.Options);
        return Task.CompletedTask;
    }
}
