/*
 * Exercises POST /internal/cmp/content:validate, which answers 200 with a valid flag and an errors
 * list, both for new items and for new locales. Nothing is saved in either case. A body that fails
 * its own field checks is answered with a 400 problem instead.
 */
using EPiServer.DataAbstraction;
using Example;
using static Dalnonix.Cms.Service.Tests.CmpRequests;

namespace Dalnonix.Cms.Service.Tests;

public class CmpValidateTests
{
    [Fact]
    public async Task A_create_that_would_pass_is_valid_and_nothing_is_saved()
    {
        using var site = new Site();

        var (status, verdict) = await site.Send(HttpMethod.Post, "/internal/cmp/content:validate", NewItem());
        var (_, branch) = await site.Send(HttpMethod.Post, "/internal/cmp/content:validate", NewLocale("de"));

        Assert.Equal(200, status);
        Assert.True(verdict.GetProperty("valid").GetBoolean());
        Assert.Equal(0, verdict.GetProperty("errors").GetArrayLength());
        Assert.True(branch.GetProperty("valid").GetBoolean());
        // After validation neither the new item nor the task-1 changeset exists, and a real create
        // still succeeds with 201.
        Assert.Null(site.Get<InMemoryContentStore>().Find(Guid.Parse(NewKey)));
        Assert.Null(site.Get<ProjectRepository>().Get("task-1"));
        Assert.Equal(201, (await site.Send(HttpMethod.Post, "/internal/cmp/content", NewLocale("de"))).Status);
    }

    [Theory]
    [InlineData("container", "10000000000000000000000000000002", "ContentTypeNotAllowed")]
    [InlineData("sourceType", "PressRelease", "SourceNotFound")]
    [InlineData("locale", "en", "ContentLocaleExists")]
    public async Task A_create_that_would_be_refused_lists_the_errors_it_would_meet(string field, string value, string code)
    {
        using var site = new Site();
        // The locale row needs a NewLocale body because en already exists on Welcome; every other
        // row changes one field of a new item.
        var body = field == "locale" ? NewLocale(value) : NewItem((field, value));

        var (status, verdict) = await site.Send(HttpMethod.Post, "/internal/cmp/content:validate", body);

        Assert.Equal(200, status);
        Assert.False(verdict.GetProperty("valid").GetBoolean());
        var error = Assert.Single(verdict.GetProperty("errors").EnumerateArray());
        // The reported field is not always the changed one: an unknown sourceType is reported on
        // sourceKey and an existing locale on key. For example, the row with sourceType
        // PressRelease expects (sourceKey, SourceNotFound).
        Assert.Equal((field == "sourceType" ? "sourceKey" : field == "locale" ? "key" : field, code), (error.GetProperty("field").GetString(), error.GetProperty("code").GetString()));
    }

    [Fact]
    public async Task A_body_that_fails_its_own_checks_answers_as_a_problem()
    {
        using var site = new Site();

        // not-a-key fails the key's own format check, so the answer is a 400 problem rather than
        // 200 with valid false.
        var (status, problem) = await site.Send(HttpMethod.Post, "/internal/cmp/content:validate", NewItem(("key", "not-a-key")));

        Assert.Equal(400, status);
        Assert.Equal("key", problem.GetProperty("errors")[0].GetProperty("field").GetString());
    }
}
