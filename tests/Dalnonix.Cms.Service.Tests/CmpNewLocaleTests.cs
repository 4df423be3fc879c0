/*
 * Exercises POST /internal/cmp/content when the body names the seeded Welcome item in a new
 * locale. Each test builds a fresh in-process Site and sends NewLocale bodies. The tests check
 * which version serves as master for the new branch, what is copied into it, how container or
 * blueprint fields are answered, and the conflict reply when the locale already exists. Outcomes
 * are read back from the InMemoryContentStore and ProjectRepository services of that host.
 */
using Dalnonix.Cms.Contracts.V1.Content;
using EPiServer.DataAbstraction;
using Example;
using static Dalnonix.Cms.Service.Tests.CmpRequests;

namespace Dalnonix.Cms.Service.Tests;

public class CmpNewLocaleTests
{
    /// <summary>
    /// Keys are written without hyphens, as in the request bodies, so they compare directly with
    /// the strings the responses return.
    /// </summary>
    private static readonly string Welcome = SeededSite.Welcome.ToString("N");

    [Fact]
    public async Task Adds_a_locale_to_an_item_from_its_published_master_versions_localized_properties()
    {
        using var site = new Site();

        var (status, created) = await site.Send(HttpMethod.Post, "/internal/cmp/content", NewLocale("de"));

        Assert.Equal(201, status);
        Assert.Equal((Welcome, "de", "task-1"), (created.GetProperty("key").GetString(), created.GetProperty("locale").GetString(), created.GetProperty("changeset").GetString()));
        // The spring changeset holds a newer draft in en; the published version is the master.
        Assert.Equal("Welcome", created.GetProperty("displayName").GetString());
        var store = site.Get<InMemoryContentStore>();
        // Lists only Welcome's versions in de; Single also asserts that the create produced
        // exactly one of them.
        var branch = store.List(new VersionFilter { ContentLink = store.Find(SeededSite.Welcome)!.ContentReference, Languages = ["de"] }, 0, 10, out _).Single();
        // Keys are sorted so the store's order does not matter; only Teaser and Title reach the
        // new branch.
        Assert.Equal(["Teaser", "Title"], branch.Property.Keys.Order());
        var teaser = Assert.IsType<ContentData>(branch.Property["Teaser"]);
        // Inside the Teaser block only Heading is kept, so the filtering also applies to nested
        // content.
        Assert.Equal(["Heading"], teaser.Properties.Keys);
        // The new version is the single item filed in changeset task-1, which is the taskId from
        // the body.
        Assert.Equal(branch.ContentLink, Assert.Single(site.Get<ProjectRepository>().ListItems("task-1")).ContentLink);
    }

    [Fact]
    public async Task Without_a_published_version_the_latest_version_is_the_master()
    {
        using var site = new Site();
        var store = site.Get<InMemoryContentStore>();
        // Marks every Welcome version PreviouslyPublished so that none counts as published; the
        // master then falls back to the latest version, the spring draft.
        foreach (var version in store.List(new VersionFilter { ContentLink = store.Find(SeededSite.Welcome)!.ContentReference }, 0, 10, out _))
        {
            version.Status = EPiServer.Core.VersionStatus.PreviouslyPublished;
        }

        var (_, created) = await site.Send(HttpMethod.Post, "/internal/cmp/content", NewLocale("de"));

        Assert.Equal("Welcome to spring", created.GetProperty("displayName").GetString());
    }

    /// <summary>
    /// Each row pairs a field and value with the expected status and code; the single reported
    /// error must name that same field.
    /// </summary>
    [Theory]
    [InlineData("container", "10000000000000000000000000000002", 409, "ContentKeyConflict")]
    [InlineData("blueprint", "b0000000000000000000000000000002", 409, "ContentKeyConflict")]
    [InlineData("container", "10000000000000000000000000000001", 400, "NotApplicable")]
    [InlineData("blueprint", "b0000000000000000000000000000001", 400, "NotApplicable")]
    public async Task A_container_or_blueprint_conflicts_with_the_item_or_does_not_apply(string field, string value, int status, string code)
    {
        using var site = new Site();

        var (actual, problem) = await site.Send(HttpMethod.Post, "/internal/cmp/content", NewLocale("de", (field, value)));

        Assert.Equal(status, actual);
        Assert.Equal(code, problem.GetProperty("code").GetString());
        Assert.Equal(field, problem.GetProperty("errors")[0].GetProperty("field").GetString());
    }

    [Fact]
    public async Task A_locale_the_item_has_names_the_version_standing_in_the_way()
    {
        using var site = new Site();
        var (_, filed) = await site.Send(HttpMethod.Post, "/internal/cmp/content", NewLocale("de"));

        // DE differs only in case from the de filed just above, yet it still conflicts, so locales
        // match regardless of case.
        var (status, problem) = await site.Send(HttpMethod.Post, "/internal/cmp/content", NewLocale("DE"));
        // en already exists on Welcome, so this second request with taskId task-2 also conflicts.
        var (_, elsewhere) = await site.Send(HttpMethod.Post, "/internal/cmp/content", NewLocale("en", ("taskId", "task-2")));

        Assert.Equal(409, status);
        Assert.Equal("ContentLocaleExists", problem.GetProperty("code").GetString());
        var existing = problem.GetProperty("existing");
        Assert.Equal((Welcome, filed.GetProperty("version").GetString(), "task-1"), (existing.GetProperty("key").GetString(), existing.GetProperty("version").GetString(), existing.GetProperty("changeset").GetString()));
        // The edit link carries the conflicting locale in its language query value.
        Assert.Contains("?language=de#", existing.GetProperty("editUrl").GetString());
        var spring = site.Get<ProjectRepository>().ListItems("spring").Single(x => x.ContentGuid == SeededSite.Welcome);
        // The en conflict names the spring changeset's Welcome version by its WorkID, yet carries
        // no changeset field.
        Assert.Equal(spring.ContentLink.WorkID.ToString(), elsewhere.GetProperty("existing").GetProperty("version").GetString());
        Assert.False(elsewhere.GetProperty("existing").TryGetProperty("changeset", out _));
    }
}
