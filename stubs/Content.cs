// Stand-in for the CMS host's content API (EPiServer, EPiServer.Core and the version part of
// EPiServer.DataAbstraction): content items with versions per locale, permanent links (Guids),
// loading, saving, publishing, listing and deleting versions. In memory; only what the service
// calls.
using System.Diagnostics.CodeAnalysis;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Security;

namespace EPiServer.Core
{
    /// A content item (ID) or one version of it (WorkID, 0 for the item itself).
    public sealed record ContentReference(int ID, int WorkID = 0, string? ProviderName = null)
    {
        public ContentReference ToReferenceWithoutVersion() => this with { WorkID = 0 };
    }

    public interface IContent
    {
        ContentReference ContentLink { get; }

        Guid ContentGuid { get; }
    }

    public enum VersionStatus
    {
        CheckedOut,
        Published,
        PreviouslyPublished,
    }

    /// One version of a content item in one locale. The access control list is shared by all
    /// versions of the item.
    public sealed class ContentItem : IContent, ISecurable
    {
        public ContentReference ContentLink { get; set; } = new(0);

        public Guid ContentGuid { get; set; }

        public ContentReference? ParentLink { get; set; }

        public string ContentTypeName { get; set; } = "";

        public string Name { get; set; } = "";

        public string Language { get; set; } = "";

        public VersionStatus Status { get; set; }

        public Dictionary<string, object?> Property { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// What links the item to a source outside it, kept as the caller hands it over.
        public object? Binding { get; set; }

        public object? Composition { get; set; }

        public AccessControlList ACL { get; set; } = [];

        public AccessControlList GetSecurityDescriptor() => ACL;
    }

    public sealed record PermanentLinkMap(Guid Guid, ContentReference ContentReference);

    public interface IPermanentLinkMapper
    {
        PermanentLinkMap? Find(Guid guid);
    }
}

namespace EPiServer
{
    public interface IContentLoader
    {
        /// A version when the reference has a WorkID, else the item's published version in its
        /// master locale, else its latest version there.
        bool TryGet<T>(ContentReference link, [MaybeNullWhen(false)] out T content) where T : IContent;
    }

    public interface IContentRepository : IContentLoader
    {
        /// Stores a new version: of a new item when the link's ID is 0, else of that item.
        ContentReference Save(ContentItem content);

        void Publish(ContentReference link);

        void Delete(ContentReference link, bool forceDelete, AccessLevel access);
    }
}

namespace EPiServer.DataAbstraction
{
    public sealed class VersionFilter
    {
        public ContentReference? ContentLink { get; set; }

        public IReadOnlyCollection<string>? Languages { get; set; }

        public IReadOnlyCollection<VersionStatus>? Statuses { get; set; }
    }

    public interface IContentVersionRepository
    {
        /// Matching versions, newest first.
        IEnumerable<ContentItem> List(VersionFilter filter, int startIndex, int maxRows, out int totalCount);

        void Delete(ContentReference link, AccessLevel access);
    }

    public sealed class InMemoryContentStore : IContentRepository, IContentVersionRepository, IPermanentLinkMapper
    {
        private readonly List<ContentItem> _versions = [];
        private int _lastId;
        private int _lastWorkId;

        public PermanentLinkMap? Find(Guid guid)
        {
            lock (_versions)
            {
                return _versions.FirstOrDefault(x => x.ContentGuid == guid) is { } found
                    ? new PermanentLinkMap(guid, found.ContentLink.ToReferenceWithoutVersion())
                    : null;
            }
        }

        public bool TryGet<T>(ContentReference link, [MaybeNullWhen(false)] out T content) where T : IContent
        {
            lock (_versions)
            {
                var versions = _versions.Where(x => x.ContentLink.ID == link.ID).ToList();
                var master = versions.FirstOrDefault()?.Language;
                var found = link.WorkID > 0
                    ? versions.FirstOrDefault(x => x.ContentLink.WorkID == link.WorkID)
                    : versions.LastOrDefault(x => x.Language == master && x.Status == VersionStatus.Published)
                      ?? versions.LastOrDefault(x => x.Language == master);
                content = found is T typed ? typed : default;
                return content is not null;
            }
        }

        public ContentReference Save(ContentItem content)
        {
            lock (_versions)
            {
                var id = content.ContentLink.ID > 0 ? content.ContentLink.ID : ++_lastId;
                content.ContentLink = new ContentReference(id, ++_lastWorkId);
                _versions.Add(content);
                return content.ContentLink;
            }
        }

        /// The version becomes the published one of its locale; the one published before it is
        /// kept as previously published.
        public void Publish(ContentReference link)
        {
            lock (_versions)
            {
                var version = _versions.Single(x => x.ContentLink == link);
                foreach (var published in _versions.Where(x => x.ContentLink.ID == link.ID && x.Language == version.Language && x.Status == VersionStatus.Published))
                {
                    published.Status = VersionStatus.PreviouslyPublished;
                }

                version.Status = VersionStatus.Published;
            }
        }

        public void Delete(ContentReference link, bool forceDelete, AccessLevel access)
        {
            lock (_versions)
            {
                _versions.RemoveAll(x => x.ContentLink.ID == link.ID);
            }
        }

        public void Delete(ContentReference link, AccessLevel access)
        {
            lock (_versions)
            {
                _versions.RemoveAll(x => x.ContentLink == link);
            }
        }

        public IEnumerable<ContentItem> List(VersionFilter filter, int startIndex, int maxRows, out int totalCount)
        {
            lock (_versions)
            {
                var matching = _versions
                    .Where(x => filter.ContentLink is null || x.ContentLink.ID == filter.ContentLink.ID)
                    .Where(x => filter.Languages is not { Count: > 0 } || filter.Languages.Contains(x.Language, StringComparer.OrdinalIgnoreCase))
                    .Where(x => filter.Statuses is not { Count: > 0 } || filter.Statuses.Contains(x.Status))
                    .Reverse()
                    .ToList();
                totalCount = matching.Count;
                return matching.Skip(startIndex).Take(maxRows).ToList();
            }
        }
    }
}
