/*
 * Changesets (the CMS's projects) and their items. A changeset's key is unique; an item is one
 * version of a content item, and a changeset holds one per content item and locale.
 */
using Dalnonix.Cms.Contracts.V1.Content;
using Dalnonix.Cms.Service.V1.Models;
using Dalnonix.Cms.Service.V1.Problems;

namespace Dalnonix.Cms.Service.V1.Content.Changesets;

internal sealed class ChangesetItemCreateCommandContext : CreateCommandContext<ChangesetItem>
{
    /// The changeset's key.
    public required string Key { get; init; }
}

/// The items of a changeset; none for a changeset that does not exist.
internal sealed class ChangesetItemListQueryContext : ListQueryContext<ChangesetItem>
{
    public required string Key { get; init; }
}

internal interface IChangesetFacade
{
    Task<Changeset?> GetAsync(string key, CancellationToken cancellationToken = default);

    Task CreateAsync(CreateCommandContext<Changeset> context, CancellationToken cancellationToken = default);
}

internal interface IChangesetItemFacade
{
    Task CreateAsync(ChangesetItemCreateCommandContext context, CancellationToken cancellationToken = default);

    Task ListAsync(ChangesetItemListQueryContext context, CancellationToken cancellationToken = default);
}
