/*
 * Reads blueprints from the CMS's blueprint repository; a blueprint's key is its id as 32 hex digits.
 */
using Dalnonix.Cms.Contracts.V1.Content;
using EPiServer.DataAbstraction;

namespace Dalnonix.Cms.Service.V1.Content.Blueprints;

internal sealed class DefaultBlueprintFacade(IBlueprintRepository blueprintRepository) : IBlueprintFacade
{
    public Task<Blueprint?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        // A key that is not 32 hex digits returns null without reading the repository. Otherwise
        // it scans every blueprint for a matching ID.
        var found = ContentKey.TryParseToGuid(key, out var id) ? blueprintRepository.List().FirstOrDefault(x => x.ID == id) : null;
        return Task.FromResult(found is null ? null : Map(found));
    }

    /// <summary>
    /// ListBlueprintOptions carries nothing, so every blueprint is returned unpaged, in the
    /// repository's order.
    /// </summary>
    public Task<IReadOnlyList<Blueprint>> ListAsync(ListBlueprintOptions options, CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<Blueprint>>([.. blueprintRepository.List().Select(Map)]);

    /// <summary>
    /// Carries only the key, name and content type. Thumbnail and property values are left out.
    /// </summary>
    private static Blueprint Map(ContentBlueprint blueprint) => new()
    {
        Key = ContentKey.FormatAsKey(blueprint.ID),
        DisplayName = blueprint.Name,
        ContentType = blueprint.ContentTypeName,
    };
}
