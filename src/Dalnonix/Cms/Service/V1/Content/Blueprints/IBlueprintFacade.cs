/*
 * Blueprints: templates whose content type and property values new content starts from.
 */
using Dalnonix.Cms.Contracts.V1.Content;

namespace Dalnonix.Cms.Service.V1.Content.Blueprints;

/// This version lists every blueprint; it has no filters.
internal sealed class ListBlueprintOptions;

internal interface IBlueprintFacade
{
    Task<Blueprint?> GetAsync(string key, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Blueprint>> ListAsync(ListBlueprintOptions options, CancellationToken cancellationToken = default);
}
