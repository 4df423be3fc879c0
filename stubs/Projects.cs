// Stand-in for the CMS host's projects (changesets) and their background publishing
// (EPiServer.DataAbstraction, EPiServer.DataAbstraction.Internal, EPiServer.Core.Internal,
// EPiServer.Async): projects with items, a publisher that really publishes each item's version
// in the background, and a task monitor that records the task. In memory; only what the service
// calls.
using System.Collections.Concurrent;
using System.Globalization;
using EPiServer.Async;
using EPiServer.Core;
using EPiServer.Core.Internal;
using EPiServer.DataAbstraction;
using EPiServer.Security;

namespace EPiServer.DataAbstraction
{
    public enum ProjectStatus
    {
        Active,
        Publishing,
        PublishFailed,
        Published,
        DelayedPublished,
        Reactivating,
    }

    [Flags]
    public enum ProjectPublishOptions
    {
        None = 0,
        DoNotValidate = 1,
        BypassLanguageRestrictions = 2,
    }

    public sealed class Project
    {
        public string Key { get; set; } = "";

        public string Name { get; set; } = "";

        public string? Source { get; set; }

        public ProjectStatus Status { get; set; }
    }

    /// One content version in a project.
    public sealed record ProjectItem(Guid ContentGuid, ContentReference ContentLink, string Language);

    public sealed class ProjectRepository
    {
        private readonly ConcurrentDictionary<string, Project> _projects = new();
        private readonly ConcurrentDictionary<string, List<ProjectItem>> _items = new();

        public Project? Get(string key) => _projects.GetValueOrDefault(key);

        /// False when the key is taken.
        public bool TryAdd(Project project) => _projects.TryAdd(project.Key, project);

        public IReadOnlyList<ProjectItem> ListItems(string key)
        {
            var items = _items.GetOrAdd(key, _ => []);
            lock (items)
            {
                return [.. items];
            }
        }

        /// A project holds one version per content item and locale, so the item replaces an
        /// earlier one of the same content and locale.
        public void AddItem(string key, ProjectItem item)
        {
            var items = _items.GetOrAdd(key, _ => []);
            lock (items)
            {
                items.RemoveAll(x => x.ContentGuid == item.ContentGuid && string.Equals(x.Language, item.Language, StringComparison.OrdinalIgnoreCase));
                items.Add(item);
            }
        }
    }
}

namespace EPiServer.Core.Internal
{
    public enum BatchPublishItemStatus
    {
        Success,
        Failed,
        Cancelled,
    }

    public sealed record BatchPublishItem(Guid ContentGuid, ContentReference ContentLink, BatchPublishItemStatus Status, string? ErrorMessage);

    public sealed record BatchPublishResult(IReadOnlyList<BatchPublishItem> Items);

    public sealed record ProjectPublishTaskResult(ProjectStatus ProjectStatus, BatchPublishResult Batch);
}

namespace EPiServer.Async
{
    public sealed record TrackingToken(Guid Id);

    public class TaskInformation
    {
        public DateTime Created { get; init; }

        public DateTime Completed { get; set; }

        public string User { get; init; } = "";

        /// The task's state: running until it has run to completion, faulted or been canceled.
        public TaskStatus CompletedStatus { get; set; } = TaskStatus.Running;

        /// The text of the exception a faulted task ended with.
        public string? Exception { get; set; }
    }

    public sealed class TaskInformation<T> : TaskInformation
    {
        public T? Result { get; set; }
    }

    public sealed class TaskMonitor
    {
        private readonly ConcurrentDictionary<Guid, TaskInformation> _tasks = new();

        /// Records the task for the given user and follows it to its end.
        public TrackingToken Track<T>(Task<T> task, string user)
        {
            var information = new TaskInformation<T> { Created = DateTime.UtcNow, User = user };
            var token = new TrackingToken(Guid.NewGuid());
            _tasks[token.Id] = information;
            task.ContinueWith(
                done =>
                {
                    information.Result = done.IsCompletedSuccessfully ? done.Result : default;
                    information.Exception = done.Exception?.ToString();
                    information.Completed = DateTime.UtcNow;
                    information.CompletedStatus = done.Status;
                },
                TaskScheduler.Default);
            return token;
        }

        public TaskInformation<T>? GetStatus<T>(TrackingToken token) => _tasks.GetValueOrDefault(token.Id) as TaskInformation<T>;
    }
}

namespace EPiServer.DataAbstraction.Internal
{
    public sealed class BackgroundProjectPublisher(
        ProjectRepository projectRepository,
        IContentRepository contentRepository,
        IContentTypeRepository contentTypeRepository,
        ILanguageBranchRepository languageBranchRepository,
        IPrincipalAccessor principalAccessor,
        TaskMonitor taskMonitor)
    {
        /// Publishes the given items, or all the project's items, as the current user, checking
        /// that user's access on each item. Validation of required properties and of enabled
        /// locales applies unless the options skip it.
        public TrackingToken StartPublish(Project project, IEnumerable<ProjectItem>? items, AccessLevel access, ProjectPublishOptions options, string? correlationId)
        {
            var principal = principalAccessor.Principal;
            var toPublish = (items ?? projectRepository.ListItems(project.Key)).ToList();
            project.Status = ProjectStatus.Publishing;
            var task = Task.Run(() =>
            {
                try
                {
                    if (toPublish.Count == 0)
                    {
                        throw new InvalidOperationException($"The project '{project.Key}' has no items to publish.");
                    }

                    var published = toPublish.Select(item => Publish(item, principal, access, options)).ToList();
                    project.Status = published.All(x => x.Status == BatchPublishItemStatus.Success) ? ProjectStatus.Published : ProjectStatus.PublishFailed;
                    return new ProjectPublishTaskResult(project.Status, new BatchPublishResult(published));
                }
                catch
                {
                    project.Status = ProjectStatus.PublishFailed;
                    throw;
                }
            });
            return taskMonitor.Track(task, principal.Identity?.Name ?? "");
        }

        private BatchPublishItem Publish(ProjectItem item, System.Security.Principal.IPrincipal principal, AccessLevel access, ProjectPublishOptions options)
        {
            BatchPublishItem Failed(string message) => new(item.ContentGuid, item.ContentLink, BatchPublishItemStatus.Failed, message);

            if (!contentRepository.TryGet<ContentItem>(item.ContentLink, out var version))
            {
                return Failed("The content version no longer exists.");
            }

            if (!version.ACL.HasAccess(principal, access))
            {
                return Failed($"Access denied: '{access}' access is required.");
            }

            var missing = options.HasFlag(ProjectPublishOptions.DoNotValidate)
                ? null
                : contentTypeRepository.Load(version.ContentTypeName)?.PropertyDefinitions
                    .FirstOrDefault(x => x.Required && version.Property.GetValueOrDefault(x.Name) is null or "");
            if (missing is not null)
            {
                return Failed($"The property '{missing.Name}' is required.");
            }

            if (!options.HasFlag(ProjectPublishOptions.BypassLanguageRestrictions)
                && languageBranchRepository.Load(CultureInfo.GetCultureInfo(version.Language)) is not { Enabled: true })
            {
                return Failed($"The locale '{version.Language}' is not enabled.");
            }

            contentRepository.Publish(version.ContentLink);
            return new BatchPublishItem(item.ContentGuid, item.ContentLink, BatchPublishItemStatus.Success, null);
        }
    }
}
