/*
 * HTTP endpoints for publishing a changeset and polling the resulting job. Each action fills a
 * context object, lets the facade record either a problem or a result on it, and turns the context
 * into the response. The publish action also points a Location header at the polling endpoint,
 * using the returned job key.
 */
namespace Dalnonix.Cms.Service.V1.Internal.Changesets;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Dalnonix.Cms.Contracts.V1.Content.DataAnnotations;

/// <summary>
/// Publishing operations on content changesets (the EPiServer data model calls them
/// <c>Project</c>s).
/// </summary>
[ApiController]
[Route("internal/changesets")]
[Authorize]
internal sealed class InternalChangesetsController(IInternalChangesetPublishFacade facade) : ControllerBase
{
    /// <summary>
    /// Queues a job publishing the changeset and returns its key.
    /// Returns <c>202 Accepted</c> with the job in the <c>Location</c> header - the publish
    /// itself runs in the background.
    /// </summary>
    /// <param name="key">The changeset key.</param>
    /// <param name="skipValidation">
    /// Which content validations to skip when publishing.
    /// </param>
    /// <param name="correlationId">
    /// Correlates the publish with related actions.
    /// </param>
    /// <response code="202">The job was queued.</response>
    /// <response code="400">The request doesn't match the expected shape.</response>
    /// <response code="401">Unauthenticated.</response>
    /// <response code="403">Unauthorized.</response>
    /// <response code="404">The changeset doesn't exist.</response>
    [HttpPost("{key}:publish")]
    [ProducesResponseType<QueuedPublishJob>(StatusCodes.Status202Accepted)]
    public async Task<IActionResult> Publish(
        [FromRoute] string key,
        SkipValidation skipValidation,
        [FromHeader(Name = "cms-correlation-id")] string? correlationId,
        CancellationToken cancellationToken = default)
    {
        // skipValidation carries no binding attribute; as an enum it is a simple type, so
        // ApiController inference binds it from the query string.
        PublishInternalChangesetContext context = new()
        {
            Key = key,
            SkipValidation = skipValidation,
            CorrelationId = correlationId,
        };

        await facade.QueuePublishJobAsync(context, cancellationToken);

        // Problems take precedence. If the facade set neither a problem nor a result, the
        // context's own response is returned without a Location header.
        if (context.HasProblems || context.Result is not { } job)
        {
            return context.ToActionResult();
        }

        // Builds an absolute URL from the named GetPublishJob route on the request's scheme and
        // host. For key "spring" it points at internal/changesets/spring/publish-jobs/ followed by
        // the 32-hex job key.
        Response.Headers.Location = Url.Action(
            nameof(GetPublishJob),
            null,
            new { key, jobKey = job.JobKey },
            Request.Scheme,
            Request.Host.ToUriComponent())!;

        // The header is set before the response is produced, so it accompanies whatever result the
        // context returns.
        return context.ToActionResult();
    }

    /// <summary>
    /// Gets the status of a queued publish job.
    /// </summary>
    /// <param name="key">The changeset key.</param>
    /// <param name="jobKey">The job, as returned using <c>POST .../{key}:publish</c>.</param>
    /// <response code="200">OK.</response>
    /// <response code="400">The request doesn't match the expected shape.</response>
    /// <response code="401">Unauthenticated.</response>
    /// <response code="403">Unauthorized.</response>
    /// <response code="404">The changeset or job doesn't exist.</response>
    [HttpGet("{key}/publish-jobs/{jobKey}", Name = nameof(GetPublishJob))]
    [Produces<PublishChangesetJobStatus>]
    public async Task<IActionResult> GetPublishJob(
        [FromRoute] string key,
        [FromRoute] string jobKey,
        CancellationToken cancellationToken = default)
    {
        PublishChangesetJobStatusContext context = new()
        {
            ChangesetKey = key,
            JobKey = jobKey,
        };

        // A missing changeset, a malformed job key and an unknown job all end up as problems on
        // the context, which ToActionResult turns into the response.
        await facade.GetPublishJobStatusAsync(context, cancellationToken);

        return context.ToActionResult();
    }
}
