// The small site the example host starts with (see README): users "admin" (every right) and
// "editor" (fewer rights), locales, content types, content, blueprints and a changeset.
using Dalnonix.Cms.Contracts.V1.Content;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Security;
using ContentType = EPiServer.DataAbstraction.ContentType;

namespace Example;

/// <summary>
/// Holds the fixed Guids of the seeded items and blueprints and the changeset key. Seed fills the
/// in-memory repositories that the host registered, so other code can reach the seeded data by
/// these values.
/// </summary>
public static class SeededSite
{
    /// <summary>
    /// Each Guid is parsed from 32 hex digits with no hyphens, the same "N" form ContentKey uses.
    /// So ContentKey.FormatAsKey(Home) gives back "10000000000000000000000000000001" as Home's
    /// content key.
    /// </summary>
    public static readonly Guid Home = new("10000000000000000000000000000001");
    public static readonly Guid News = new("10000000000000000000000000000002");
    public static readonly Guid Welcome = new("10000000000000000000000000000003");
    public static readonly Guid Locked = new("10000000000000000000000000000004");
    public static readonly Guid PressRelease = new("10000000000000000000000000000005");
    /// <summary>
    /// DefaultBlueprintFacade formats a blueprint's ID as its key, so these values are the
    /// blueprint keys the API reports.
    /// </summary>
    public static readonly Guid ArticleBlueprint = new("b0000000000000000000000000000001");
    public static readonly Guid NewsBlueprint = new("b0000000000000000000000000000002");
    public static readonly Guid ProductBlueprint = new("b0000000000000000000000000000003");
    public const string Changeset = "spring";

    /// <summary>
    /// Resolves concrete in-memory types from the built provider. GetRequiredService throws if one
    /// of them is not registered, so this only works after the registrations in Program.
    /// </summary>
    public static void Seed(IServiceProvider services)
    {
        var languages = services.GetRequiredService<InMemoryLanguageBranchRepository>();
        // Adds three locales. Only "sv" carries its own access list, giving admin Edit.
        languages.Branches.AddRange(
        [
            new(new("en")),
            new(new("de")),
            new(new("sv")) { ACL = new() { ["admin"] = AccessLevel.Edit } },
        ]);

        var types = services.GetRequiredService<InMemoryContentTypeRepository>();
        // An empty AllowedTypes list makes DefaultContentTypeFacade.Allows reject every type. So
        // ArticlePage, NewsPage, ProductPage and PressRelease can hold no children, and
        // ArchivePage takes only NewsPage. ArticlePage's Teaser property names TeaserBlock as its
        // component type.
        types.ContentTypes.AddRange(
        [
            new ContentType { Name = "SysRoot", Base = "Folder" },
            new ContentType { Name = "Folder", Base = "Folder" },
            new ContentType { Name = "StartPage", AllowedTypes = ["ArticlePage", "NewsPage", "ArchivePage", "ProductPage", "Folder"] },
            new ContentType { Name = "ArchivePage", AllowedTypes = ["NewsPage"] },
            new ContentType
            {
                Name = "ArticlePage",
                AllowedTypes = [],
                PropertyDefinitions =
                [
                    new() { Name = "Title", LanguageSpecific = true, Required = true },
                    new() { Name = "Author" },
                    new() { Name = "Teaser", Type = "Component", ComponentType = "TeaserBlock" },
                ],
            },
            new ContentType { Name = "NewsPage", AllowedTypes = [], PropertyDefinitions = [new() { Name = "Title", LanguageSpecific = true, Required = true }] },
            new ContentType { Name = "ProductPage", AllowedTypes = [], ACL = new() { ["admin"] = AccessLevel.FullAccess } },
            new ContentType { Name = "PressRelease", AllowedTypes = [] },
            new ContentType
            {
                Name = "TeaserBlock",
                Base = "Component",
                PropertyDefinitions = [new() { Name = "Heading", LanguageSpecific = true }, new() { Name = "Link" }],
            },
        ]);

        var content = services.GetRequiredService<InMemoryContentStore>();
        // The root has no parent, so its node's Container is empty. Everyone may read it and admin
        // has full access.
        var root = Add(content, null, new("43f936c99b234ea397b261c538ad07c9"), "SysRoot", "Root", "en", new() { [AccessControlList.Everyone] = AccessLevel.Read, ["admin"] = AccessLevel.FullAccess });
        // This list is shared by most items below. Editor gets Read, Create, Edit and Publish
        // combined as flags, but not full access.
        var siteAccess = new AccessControlList { ["admin"] = AccessLevel.FullAccess, ["editor"] = AccessLevel.Read | AccessLevel.Create | AccessLevel.Edit | AccessLevel.Publish };
        var home = Add(content, root, Home, "StartPage", "Home", "en", siteAccess);
        // NewVersion keeps Home's link without a version number, so this saves and publishes a
        // second version of the same item. Home's node then lists the locales en and sv.
        content.Publish(content.Save(NewVersion(home, "sv", "Hem")));
        var news = Add(content, home, News, "ArchivePage", "News", "en", siteAccess);
        // Locked is the one item where editor may only read.
        Add(content, home, Locked, "Folder", "Locked", "en", new() { ["admin"] = AccessLevel.FullAccess, ["editor"] = AccessLevel.Read });
        var press = Add(content, home, PressRelease, "PressRelease", "Press release", "en", siteAccess);
        // Gives the press release a published German version next to its English one.
        content.Publish(content.Save(NewVersion(press, "de", "Pressemitteilung")));
        var welcome = Add(content, home, Welcome, "ArticlePage", "Welcome", "en", siteAccess);
        // Sets the values on the object Add returned, after it was saved and published. The
        // changeset drafts below copy them from here through NewVersion.
        welcome.Property["Title"] = "Welcome";
        welcome.Property["Author"] = "Editorial";
        // A component property's value is a ContentData with its own case-insensitive property
        // dictionary.
        welcome.Property["Teaser"] = new ContentData
        {
            Properties = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase)
            {
                ["Heading"] = new() { Value = "Read on" },
                ["Link"] = new() { Value = "/welcome" },
            },
        };

        // The changeset holds new drafts of two published items.
        var projects = services.GetRequiredService<ProjectRepository>();
        // The project key is the changeset key that DefaultChangesetFacade looks up. The project's
        // Name is reported as the changeset's DisplayName.
        projects.TryAdd(new Project { Key = Changeset, Name = "Spring campaign", Source = "Editorial" });
        foreach (var (published, name) in new[] { (welcome, "Welcome to spring"), (news, "Spring news") })
        {
            // Each draft is in the published item's own locale, under a new name. Its property
            // values are copied from the published item.
            var draft = NewVersion(published, published.Language, name);
            // Saves the draft without publishing it. The project item records the link Save
            // returned, whose WorkID becomes the changeset item's Version when items are listed.
            projects.AddItem(Changeset, new ProjectItem(draft.ContentGuid, content.Save(draft), draft.Language));
        }

        var blueprints = services.GetRequiredService<InMemoryBlueprintRepository>();
        // When content is created from a blueprint, DefaultContentFacade.Save writes these
        // property values first and lets the request's own values override them. The Product
        // blueprint seeds nothing.
        blueprints.Blueprints.AddRange(
        [
            new() { ID = ArticleBlueprint, Name = "Article", ContentTypeName = "ArticlePage", Thumbnail = "/thumbnails/article.png", Property = { ["Title"] = "New article", ["Author"] = "Newsroom" } },
            new() { ID = NewsBlueprint, Name = "News item", ContentTypeName = "NewsPage", Property = { ["Title"] = "Breaking news" } },
            new() { ID = ProductBlueprint, Name = "Product", ContentTypeName = "ProductPage" },
        ]);
    }

    /// A published item in its first locale.
    private static ContentItem Add(InMemoryContentStore content, ContentItem? parent, Guid guid, string contentType, string name, string locale, AccessControlList access)
    {
        // ParentLink drops the parent's version so it points at the item, not one version of it.
        // The root passes a null parent and gets no ParentLink.
        var item = new ContentItem { ContentGuid = guid, ParentLink = parent?.ContentLink.ToReferenceWithoutVersion(), ContentTypeName = contentType, Name = name, Language = locale, ACL = access };
        // Publishes the reference that Save returned, so the first version saved becomes the
        // published one.
        content.Publish(content.Save(item));
        // Returns the same object that was saved, so NewVersion can read its ContentLink and
        // Property afterwards.
        return item;
    }

    /// A new version of the item with its property values, not yet saved.
    private static ContentItem NewVersion(ContentItem item, string locale, string name) => new()
    {
        ContentLink = item.ContentLink.ToReferenceWithoutVersion(),
        ContentGuid = item.ContentGuid,
        ParentLink = item.ParentLink,
        ContentTypeName = item.ContentTypeName,
        Name = name,
        Language = locale,
        Property = new(item.Property, StringComparer.OrdinalIgnoreCase),
        ACL = item.ACL,
    };
}
