/*
 * Content items and their versions: looking an item up as a node, creating an item or a version in
 * a new locale (or only checking whether that would pass), reading and listing versions. Errors
 * about a new item's initial version are reported under "initialVersion.".
 */
using Dalnonix.Cms.Contracts.V1.Content;
using Dalnonix.Cms.Service.V1.Models;
using Dalnonix.Cms.Service.V1.Problems;

namespace Dalnonix.Cms.Service.V1.Content;

/// Which resources a lookup accepts besides the site's own content.
[Flags]
internal enum AcceptResource
{
    /// Only content that can be created, edited or linked to; system items (see SystemContent)
    /// are not found.
    None = 0,

    /// System items too, such as the root page, as nodes that content can be placed under.
    Node = 1,
}

internal sealed class ContentCreateCommandContext : OperationContext
{
    public required NewContent Input { get; init; }

    /// The saved initial version.
    public string? Version { get; set; }
}

internal sealed class ContentVersionCreateCommandContext : OperationContext
{
    public required string Key { get; init; }

    public required ContentVersion Input { get; init; }

    /// The saved version.
    public string? Version { get; set; }
}

internal sealed class ContentValidateCommandContext : OperationContext
{
    public required NewContent Input { get; init; }

    public bool Evaluated { get; set; }
}

internal sealed class ContentVersionValidateCommandContext : OperationContext
{
    public required string Key { get; init; }

    public required ContentVersion Input { get; init; }

    public bool Evaluated { get; set; }
}

/// The versions of an item, newest first, narrowed to the locales and statuses given (none
/// narrows nothing).
internal sealed class ContentVersionListQueryContext : ListQueryContext<ContentVersion>
{
    public required string Key { get; init; }

    public IReadOnlyList<string> Locales { get; init; } = [];

    public IReadOnlyList<VersionStatus> Statuses { get; init; } = [];
}

internal interface IContentFacade
{
    Task<ContentNode?> GetNodeAsync(string key, AcceptResource accept, CancellationToken cancellationToken = default);

    Task CreateAsync(ContentCreateCommandContext context, CancellationToken cancellationToken = default);

    Task CreateVersionAsync(ContentVersionCreateCommandContext context, CancellationToken cancellationToken = default);

    Task ValidateCreateAsync(ContentValidateCommandContext context, CancellationToken cancellationToken = default);

    Task ValidateVersionAsync(ContentVersionValidateCommandContext context, CancellationToken cancellationToken = default);

    Task<ContentVersion?> GetVersionAsync(string key, string version, CancellationToken cancellationToken = default);

    Task ListVersionsAsync(ContentVersionListQueryContext context, CancellationToken cancellationToken = default);
}
