/*
 * Lists blueprints through the CMP endpoint, filtered by the source types they are bound to and
 * optionally by a container, and paged. The tests check each item's fields, paging across several
 * source types, the container's allowed content types, and the requests that are refused or list
 * nothing.
 */
using Example;

namespace Dalnonix.Cms.Service.Tests;

public class CmpBlueprintsTests
{
    private static readonly string Article = SeededSite.ArticleBlueprint.ToString("N");
    private static readonly string News = SeededSite.NewsBlueprint.ToString("N");

    [Fact]
    public async Task Lists_the_blueprints_a_source_type_is_bound_to()
    {
        using var site = new Site();

        var (status, page) = await site.Send(HttpMethod.Get, "/internal/cmp/blueprints?forSourceType=graph:Article");

        Assert.Equal(200, status);
        Assert.Equal(2, page.GetProperty("totalCount").GetInt32());
        var items = page.GetProperty("items").EnumerateArray().ToDictionary(x => x.GetProperty("key").GetString()!);
        // The keys are ordered before comparing, so the test does not depend on the order the
        // service lists them in.
        Assert.Equal([Article, News], items.Keys.Order());
        Assert.Equal("ArticlePage", items[Article].GetProperty("contentType").GetString());
        Assert.Equal("page", items[Article].GetProperty("baseType").GetString());
        Assert.Equal("graph:Article", items[News].GetProperty("sourceType").GetString());
        // The preview token is upper-case hex because the in-memory token service writes its 16
        // random bytes with Convert.ToHexString.
        Assert.Matches($"^/_internal/blueprints/{Article}/thumbnail\\?previewToken=[0-9A-F]+$", items[Article].GetProperty("thumbnailUrl").GetString());
        // A blueprint without a thumbnail gives an empty string rather than null.
        Assert.Equal("", items[News].GetProperty("thumbnailUrl").GetString());
    }

    [Fact]
    public async Task Several_source_types_are_paged_together_each_item_naming_its_own()
    {
        using var site = new Site();

        var (_, page) = await site.Send(HttpMethod.Get, "/internal/cmp/blueprints?forSourceType=graph:Article,graph:Product&pageSize=1&pageIndex=2");

        // Two graph:Article blueprints and one graph:Product blueprint make three in all; with one
        // item per page, the page at index 2 must hold the Product one.
        Assert.Equal(3, page.GetProperty("totalCount").GetInt32());
        Assert.Equal(2, page.GetProperty("pageIndex").GetInt32());
        var item = Assert.Single(page.GetProperty("items").EnumerateArray());
        Assert.Equal("graph:Product", item.GetProperty("sourceType").GetString());
    }

    /// <summary>
    /// The listed types must be exactly those the container allows; the second and third cases list
    /// nothing yet still answer 200.
    /// </summary>
    [Theory]
    [InlineData("10000000000000000000000000000002", "NewsPage")]
    [InlineData("10000000000000000000000000000003", null)]
    [InlineData("ffffffffffffffffffffffffffffffff", null)]
    [InlineData("43f936c99b234ea397b261c538ad07c9", "ArticlePage,NewsPage")]
    public async Task A_container_keeps_the_types_it_allows(string container, string? contentTypes)
    {
        using var site = new Site();

        var (status, page) = await site.Send(HttpMethod.Get, $"/internal/cmp/blueprints?forSourceType=graph:Article&container={container}");

        Assert.Equal(200, status);
        Assert.Equal(contentTypes ?? "", string.Join(",", page.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("contentType").GetString()).Order()));
        // totalCount equals the listed count, so the container filter applies before counting, not
        // only to the page returned.
        Assert.Equal(page.GetProperty("items").GetArrayLength(), page.GetProperty("totalCount").GetInt32());
    }

    [Theory]
    [InlineData("", "forSourceType")]
    [InlineData("?forSourceType=graph:Unbound", null)]
    [InlineData("?forSourceType=graph:Article&container=home", "container")]
    public async Task No_source_type_or_a_malformed_container_is_refused_and_an_unbound_type_lists_nothing(string query, string? field)
    {
        using var site = new Site();

        var (status, body) = await site.Send(HttpMethod.Get, $"/internal/cmp/blueprints{query}");

        // A null field marks the unbound source type, which lists nothing with 200 rather than
        // being refused.
        if (field is null)
        {
            Assert.Equal(200, status);
            Assert.Equal(0, body.GetProperty("totalCount").GetInt32());
            return;
        }

        Assert.Equal(400, status);
        Assert.Equal(field, body.GetProperty("errors")[0].GetProperty("field").GetString());
    }
}
