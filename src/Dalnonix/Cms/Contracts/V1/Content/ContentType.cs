/*
 * Content types, their base type and the properties they declare, and the blueprints that new
 * content of a type can start from.
 */
namespace Dalnonix.Cms.Contracts.V1.Content;

public enum ContentBaseType
{
    Page,
    Component,
    Media,
    Folder,
}

public sealed class ContentType
{
    public string Key { get; init; } = "";

    public ContentBaseType? BaseType { get; init; }

    /// Keyed by property name, ignoring case.
    public IReadOnlyDictionary<string, ContentTypeProperty> Properties { get; init; } = new Dictionary<string, ContentTypeProperty>();
}

public sealed class ContentTypeProperty
{
    public PropertyDataType Type { get; init; }

    /// The content type of a component property's value.
    public string ContentType { get; init; } = "";

    public bool IsLocalized { get; init; }
}

public sealed class Blueprint
{
    public string Key { get; init; } = "";

    public string DisplayName { get; init; } = "";

    public string ContentType { get; init; } = "";
}
