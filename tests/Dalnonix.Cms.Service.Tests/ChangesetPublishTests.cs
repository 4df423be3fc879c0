/*
 * Drives changeset publishing through the HTTP API of a seeded test site. A POST to a changeset's
 * :publish path queues a background job and answers 202 with a job key, and the job is then read
 * back under that changeset's publish-jobs path. The tests check the finished job's state, creator
 * and per-item results, the refusals for a missing user, changeset or job, the skip-validation
 * option, and how a job that throws reports its error.
 */
using System.Net;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Example;

namespace Dalnonix.Cms.Service.Tests;

public class ChangesetPublishTests
{
    [Fact]
    public async Task Publishing_a_changeset_queues_a_job_that_publishes_its_versions()
    {
        using var site = new Site();
        using var response = await site.Client().PostAsync("/internal/changesets/spring:publish", null);

        Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
        var jobKey = (await System.Text.Json.JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync())).RootElement.GetProperty("jobKey").GetString()!;
        // 32 lowercase hex digits is the shape of a Guid written with format N, with no dashes or
        // braces.
        Assert.Matches("^[0-9a-f]{32}$", jobKey);
        Assert.EndsWith($"/internal/changesets/spring/publish-jobs/{jobKey}", response.Headers.Location!.ToString());

        // The job is read back through the site helper; it must have run to completion and name
        // the user who queued it.
        var job = await site.WaitForJob("spring", jobKey);
        Assert.Equal("completed", job.GetProperty("state").GetString());
        Assert.Equal("admin", job.GetProperty("createdBy").GetString());
        Assert.Equal("published", job.GetProperty("result").GetProperty("changesetStatus").GetString());
        var items = job.GetProperty("result").GetProperty("items").EnumerateArray().ToList();
        // The seeded spring changeset holds two versions, and every one of them must come back
        // published.
        Assert.Equal(2, items.Count);
        Assert.All(items, x => Assert.Equal("published", x.GetProperty("status").GetString()));
        Assert.Contains(items, x => x.GetProperty("content").GetString() == SeededSite.Welcome.ToString("N"));

        var welcome = site.Get<ProjectRepository>().ListItems("spring").Single(x => x.ContentGuid == SeededSite.Welcome);
        // An item's version field is the WorkID of the content link the changeset holds, written
        // as a decimal string.
        Assert.Equal(welcome.ContentLink.WorkID.ToString(), items.Single(x => x.GetProperty("content").GetString() == SeededSite.Welcome.ToString("N")).GetProperty("version").GetString());
        site.Get<InMemoryContentStore>().TryGet<ContentItem>(welcome.ContentLink, out var version);
        // The store itself must now hold that version as Published, not just the job report.
        Assert.Equal(VersionStatus.Published, version!.Status);
    }

    [Fact]
    public async Task Publishing_needs_a_signed_in_user_and_a_changeset_that_exists()
    {
        using var site = new Site();

        // A request without a signed-in user is answered 401; autumn is no seeded changeset and
        // gives 404 with code NotFound.
        Assert.Equal(401, (await site.Send(HttpMethod.Post, "/internal/changesets/spring:publish", user: null)).Status);
        var (status, problem) = await site.Send(HttpMethod.Post, "/internal/changesets/autumn:publish");
        Assert.Equal(404, status);
        Assert.Equal("NotFound", problem.GetProperty("code").GetString());
    }

    [Theory]
    [InlineData("autumn", "{job}")]
    [InlineData("spring", "not-a-job-key")]
    [InlineData("spring", "0123456789abcdef0123456789abcdef")]
    public async Task Polling_an_unknown_changeset_or_job_answers_404(string changeset, string jobKey)
    {
        using var site = new Site();
        var (_, queued) = await site.Send(HttpMethod.Post, "/internal/changesets/spring:publish");

        // {job} is replaced by the key of the job just queued on spring, so the first case polls a
        // real job under the wrong changeset; the others poll spring with a malformed key and with
        // a well-formed key that was never issued.
        var (status, _) = await site.Send(HttpMethod.Get, $"/internal/changesets/{changeset}/publish-jobs/{jobKey.Replace("{job}", queued.GetProperty("jobKey").GetString())}");

        Assert.Equal(404, status);
    }

    [Fact]
    public async Task Skipping_validation_publishes_an_item_that_lacks_a_required_property()
    {
        using var site = new Site();
        var store = site.Get<InMemoryContentStore>();
        var projects = site.Get<ProjectRepository>();
        // A draft of the first spring item's content is built with only identity, type, locale and
        // the copied ACL, so the access check still passes while its required Title is left empty.
        store.TryGet<ContentItem>(new ContentReference(projects.ListItems("spring")[0].ContentLink.ID), out var published);
        var draft = new ContentItem { ContentLink = published!.ContentLink.ToReferenceWithoutVersion(), ContentGuid = published.ContentGuid, ContentTypeName = "ArticlePage", Language = "en", ACL = published.ACL };
        projects.TryAdd(new Project { Key = "untitled" });
        // The reference Save returns is filed as the only item of the new project untitled.
        projects.AddItem("untitled", new ProjectItem(draft.ContentGuid, store.Save(draft), "en"));

        var refused = await site.Publish("untitled");
        var item = refused.GetProperty("result").GetProperty("items")[0];
        // One failed item is enough to mark the whole changeset publishFailed.
        Assert.Equal("publishFailed", refused.GetProperty("result").GetProperty("changesetStatus").GetString());
        Assert.Equal("failed", item.GetProperty("status").GetString());
        Assert.Contains("Title", item.GetProperty("errorMessage").GetString());

        // Publishing the same changeset again with required-property validation skipped lets the
        // same item through.
        var skipped = await site.Publish("untitled", "?skipValidation=requiredProperties");
        Assert.Equal("published", skipped.GetProperty("result").GetProperty("items")[0].GetProperty("status").GetString());
    }

    [Fact]
    public async Task A_failed_job_reports_the_error_without_a_result()
    {
        using var site = new Site();
        site.Get<ProjectRepository>().TryAdd(new Project { Key = "empty" });

        // With no items the background task throws instead of reporting failed items.
        var job = await site.Publish("empty");

        Assert.Equal("failed", job.GetProperty("state").GetString());
        Assert.NotEqual(System.Text.Json.JsonValueKind.Null, job.GetProperty("completed").ValueKind);
        // A faulted job keeps a completion time but carries no result.
        Assert.Equal(System.Text.Json.JsonValueKind.Null, job.GetProperty("result").ValueKind);
        var error = job.GetProperty("errorMessage").GetString()!;
        Assert.Contains("has no items to publish", error);
        // The error must be the one-line message of the thrown exception, not the text of the
        // AggregateException that wraps a faulted task's exception together with its stack.
        Assert.DoesNotContain("System.AggregateException", error);
        Assert.DoesNotContain("\n", error);
    }
}
