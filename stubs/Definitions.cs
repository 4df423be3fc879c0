// Stand-in for the CMS host's definitions (EPiServer.DataAbstraction): language branches, content
// types with the child types they allow, and blueprints. In memory; only what the service calls.
using System.Globalization;
using System.Security.Principal;
using EPiServer.Security;

namespace EPiServer.DataAbstraction;

public sealed class LanguageBranch(CultureInfo culture)
{
    public CultureInfo Culture { get; } = culture;

    public bool Enabled { get; set; } = true;

    public AccessControlList ACL { get; set; } = new() { [AccessControlList.Everyone] = AccessLevel.Edit };

    public bool QueryEditAccessRights(IPrincipal principal) => ACL.HasAccess(principal, AccessLevel.Edit);
}

public interface ILanguageBranchRepository
{
    LanguageBranch? Load(CultureInfo culture);
}

public sealed class InMemoryLanguageBranchRepository : ILanguageBranchRepository
{
    public List<LanguageBranch> Branches { get; } = [];

    public LanguageBranch? Load(CultureInfo culture)
        => Branches.FirstOrDefault(x => string.Equals(x.Culture.Name, culture.Name, StringComparison.OrdinalIgnoreCase));
}

public sealed class PropertyDefinition
{
    public string Name { get; set; } = "";

    /// "String" or "Component".
    public string Type { get; set; } = "String";

    /// The content type of a component property's value.
    public string? ComponentType { get; set; }

    public bool LanguageSpecific { get; set; }

    public bool Required { get; set; }
}

public sealed class ContentType
{
    public string Name { get; set; } = "";

    /// "Page", "Component", "Media" or "Folder".
    public string Base { get; set; } = "Page";

    /// The content types that may be created under content of this type; null allows every type.
    public List<string>? AllowedTypes { get; set; }

    public AccessControlList? ACL { get; set; }

    public List<PropertyDefinition> PropertyDefinitions { get; set; } = [];
}

public interface IContentTypeRepository
{
    ContentType? Load(string name);

    IEnumerable<ContentType> List();
}

public sealed class InMemoryContentTypeRepository : IContentTypeRepository
{
    public List<ContentType> ContentTypes { get; } = [];

    public ContentType? Load(string name) => ContentTypes.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));

    public IEnumerable<ContentType> List() => ContentTypes;
}

/// A template that new content of its content type starts from.
public sealed class ContentBlueprint
{
    public Guid ID { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = "";

    public string ContentTypeName { get; set; } = "";

    /// The thumbnail image's path, if it has one.
    public string? Thumbnail { get; set; }

    public Dictionary<string, object?> Property { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public interface IBlueprintRepository
{
    IEnumerable<ContentBlueprint> List();
}

public sealed class InMemoryBlueprintRepository : IBlueprintRepository
{
    public List<ContentBlueprint> Blueprints { get; } = [];

    public IEnumerable<ContentBlueprint> List() => Blueprints;
}
