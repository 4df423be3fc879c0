/*
 * Creates content from a blueprint through the CMP endpoint, binding it to a source and filing its
 * draft in the changeset of a CMP task. The tests check the created item and its changeset, reuse
 * of that changeset by a later create, each refusal's status, code and fields, and that missing
 * rights give 403.
 */
using System.Net.Http.Json;
using System.Text.Json;
using EPiServer.DataAbstraction;
using Example;
using static Dalnonix.Cms.Service.Tests.CmpRequests;

namespace Dalnonix.Cms.Service.Tests;

public class CmpCreateTests
{
    [Fact]
    public async Task Creates_an_item_from_a_blueprint_filed_in_the_tasks_changeset_that_then_publishes_it()
    {
        using var site = new Site();
        using var response = await site.Client().PostAsJsonAsync("/internal/cmp/content", NewItem());

        Assert.Equal(201, (int)response.StatusCode);
        Assert.Equal($"/_cms/v1/content/{NewKey}", response.Headers.Location!.ToString());
        var created = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("ArticlePage", created.GetProperty("contentType").GetString());
        Assert.Equal(SeededSite.Home.ToString("N"), created.GetProperty("container").GetString());
        Assert.Equal("draft", created.GetProperty("status").GetString());
        Assert.Equal("Article", created.GetProperty("displayName").GetString());
        Assert.Equal("task-1", created.GetProperty("changeset").GetString());
        Assert.Equal("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", created.GetProperty("binding").GetProperty("source").GetString());
        var version = created.GetProperty("version").GetString()!;
        // The edit URL names the content key and the new version and opens it in the en locale.
        Assert.Equal($"/ui/cms?language=en#context=epi.cms.contentdata:///{NewKey}/{version}", created.GetProperty("editUrl").GetString());

        var store = site.Get<InMemoryContentStore>();
        // The store must hold a single en ArticlePage version of the new content under Home, filed
        // as the one item of a task-1 changeset whose source is CMP.
        var item = store.List(new VersionFilter { ContentLink = store.Find(Guid.Parse(NewKey))!.ContentReference }, 0, 10, out _).Single();
        Assert.Equal(("ArticlePage", "en", "New article", "Newsroom"), (item.ContentTypeName, item.Language, item.Property["Title"], item.Property["Author"]));
        Assert.Equal(store.Find(SeededSite.Home)!.ContentReference, item.ParentLink);
        Assert.Equal("CMP", site.Get<ProjectRepository>().Get("task-1")!.Source);
        Assert.Equal(item.ContentLink, Assert.Single(site.Get<ProjectRepository>().ListItems("task-1")).ContentLink);

        var job = await site.Publish("task-1");
        Assert.Equal(version, job.GetProperty("result").GetProperty("items")[0].GetProperty("version").GetString());
        // item is the object listed before publishing, so this check expects the store to update
        // that same object when the changeset publishes it.
        Assert.Equal(EPiServer.Core.VersionStatus.Published, item.Status);
    }

    [Fact]
    public async Task A_second_create_for_the_task_reuses_its_changeset_and_a_cms_source_names_its_locale()
    {
        using var site = new Site();
        await site.Send(HttpMethod.Post, "/internal/cmp/content", NewItem());

        // The second request keeps the same task, so it adds to task-1 instead of making a new
        // changeset; its source is CMS content of type PressRelease, and the binding reports the
        // source's locale and the content type binding used.
        var (status, created) = await site.Send(HttpMethod.Post, "/internal/cmp/content", NewItem(
            ("key", "c0000000000000000000000000000002"), ("sourceType", "PressRelease"), ("sourceKey", SeededSite.PressRelease.ToString("N")), ("locale", "de"), ("displayName", "Neu")));

        Assert.Equal(201, status);
        Assert.Equal("Neu", created.GetProperty("displayName").GetString());
        Assert.Equal("de", created.GetProperty("binding").GetProperty("sourceLocale").GetString());
        Assert.Equal("press-article", created.GetProperty("binding").GetProperty("contentTypeBinding").GetString());
        Assert.Equal(2, site.Get<ProjectRepository>().ListItems("task-1").Count);
    }

    /// <summary>
    /// Each row gives a request body with some fields overridden, the expected status, the
    /// problem's fields joined by commas in order, and its code. Malformed values give
    /// InvalidModel; the rest name what the blueprint, binding, container, locale, source or key
    /// checks could not meet, and a key already in use gives 409.
    /// </summary>
    public static TheoryData<Dictionary<string, string>, int, string, string> Refusals => new()
    {
        { NewItem(("key", "")), 400, "key", "InvalidModel" },
        { NewItem(("locale", "not a locale")), 400, "locale", "InvalidModel" },
        { NewItem(("taskId", "task 1")), 400, "taskId", "InvalidModel" },
        { NewItem(("blueprint", null), ("container", null)), 400, "blueprint,container", "InvalidModel" },
        { NewItem(("blueprint", "b0000000000000000000000000000009")), 400, "blueprint", "BlueprintNotFound" },
        { NewItem(("sourceType", "graph:Product")), 400, "sourceType", "BindingNotFound" },
        { NewItem(("blueprint", SeededSite.NewsBlueprint.ToString("N")), ("container", SeededSite.News.ToString("N")), ("locale", "de")), 400, "locale", "NotApplicable" },
        { NewItem(("container", SeededSite.News.ToString("N"))), 400, "container", "ContentTypeNotAllowed" },
        { NewItem(("sourceType", "PressRelease")), 400, "sourceKey", "SourceNotFound" },
        { NewItem(("sourceType", "PressRelease"), ("sourceKey", "43f936c99b234ea397b261c538ad07c9")), 400, "sourceKey", "InvalidSource" },
        { NewItem(("sourceType", "PressRelease"), ("sourceKey", SeededSite.Welcome.ToString("N"))), 400, "sourceType", "SourceTypeMismatch" },
        { NewItem(("key", "43f936c99b234ea397b261c538ad07c9")), 409, "key", "ContentKeyConflict" },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public async Task A_request_that_cannot_be_met_is_refused_naming_its_fields(Dictionary<string, string> body, int status, string fields, string code)
    {
        using var site = new Site();

        var (actual, problem) = await site.Send(HttpMethod.Post, "/internal/cmp/content", body);

        Assert.Equal(status, actual);
        Assert.Equal(code, problem.GetProperty("code").GetString());
        Assert.Equal(fields, string.Join(",", problem.GetProperty("errors").EnumerateArray().Select(x => x.GetProperty("field").GetString())));
        // A refused request leaves nothing behind: neither the new content nor the task-1
        // changeset exists afterwards.
        Assert.Null(site.Get<InMemoryContentStore>().Find(Guid.Parse(NewKey)));
        Assert.Null(site.Get<ProjectRepository>().Get("task-1"));
    }

    [Theory]
    [InlineData("container", "10000000000000000000000000000004")]
    [InlineData("blueprint", "b0000000000000000000000000000003")]
    [InlineData("locale", "sv")]
    public async Task A_user_without_rights_on_the_container_the_type_or_the_locale_is_forbidden(string field, string value)
    {
        using var site = new Site();
        // Each case names a container, blueprint or locale that the editor user lacks rights on.
        var body = NewItem((field, value), ("sourceType", field == "blueprint" ? "graph:Product" : "graph:Article"));

        var (status, problem) = await site.Send(HttpMethod.Post, "/internal/cmp/content", body, "editor");

        Assert.Equal(403, status);
        // A 403 lists no field errors, and the same body sent by the default user is created, so
        // only the user's rights refuse it.
        Assert.False(problem.TryGetProperty("errors", out _));
        Assert.Equal(201, (await site.Send(HttpMethod.Post, "/internal/cmp/content", body)).Status);
    }
}
