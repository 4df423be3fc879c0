/*
 * Content as the API carries it: an item's place and shape (its node), property values and the
 * binding to a source, a version of an item in one locale, and a new item with its initial version.
 */
namespace Dalnonix.Cms.Contracts.V1.Content;

public enum VersionStatus
{
    Draft,
    Published,
    PreviouslyPublished,
}

public enum PropertyDataType
{
    String,
    Component,
}

public sealed class PropertyData
{
    /// A component property holds a <see cref="ContentData"/>.
    public object? Value { get; init; }
}

public class ContentData
{
    public ContentBinding? Binding { get; init; }

    public IDictionary<string, PropertyData> Properties { get; init; } = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);
}

public sealed class ContentVersion : ContentData
{
    public string Key { get; init; } = "";

    public string ContentType { get; init; } = "";

    public string Locale { get; init; } = "";

    public string Version { get; init; } = "";

    public VersionStatus Status { get; init; }

    public string DisplayName { get; init; } = "";

    /// How the version's components are laid out, kept as it was given.
    public object? Composition { get; init; }
}

public sealed class NewContent
{
    public string Key { get; init; } = "";

    public string ContentType { get; init; } = "";

    public string Container { get; init; } = "";

    /// The blueprint whose property values the item starts from, if any.
    public string Blueprint { get; init; } = "";

    public ContentVersion InitialVersion { get; init; } = new();
}

/// A content item's place and shape, without its versions.
public sealed record ContentNode
{
    public string Key { get; init; } = "";

    /// The key of the item it lies under; empty for the root.
    public string Container { get; init; } = "";

    public string ContentType { get; init; } = "";

    public IReadOnlyList<string> Locales { get; init; } = [];

    public string PrimaryLocale { get; init; } = "";
}
