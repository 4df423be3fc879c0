/*
 * Publishing a changeset in the background and reading the state of that publish job. Each method
 * fills the context it is given: a result, or a problem such as a missing changeset or job.
 */
namespace Dalnonix.Cms.Service.V1.Internal.Changesets;

internal interface IInternalChangesetPublishFacade
{
    Task QueuePublishJobAsync(PublishInternalChangesetContext context, CancellationToken cancellationToken = default);

    Task GetPublishJobStatusAsync(PublishChangesetJobStatusContext context, CancellationToken cancellationToken = default);
}
