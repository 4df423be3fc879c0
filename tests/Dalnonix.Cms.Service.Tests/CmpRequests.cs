// Bodies for the CMP content endpoints: a new item from the article blueprint under Home, with
// fields replaced or left out as a case needs.
using Example;

namespace Dalnonix.Cms.Service.Tests;

internal static class CmpRequests
{
    public const string NewKey = "c0000000000000000000000000000001";

    public static Dictionary<string, string> NewItem(params (string Field, string? Value)[] changes)
    {
        var body = new Dictionary<string, string>
        {
            ["sourceType"] = "graph:Article",
            ["sourceKey"] = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa",
            ["taskId"] = "task-1",
            ["key"] = NewKey,
            ["blueprint"] = SeededSite.ArticleBlueprint.ToString("N"),
            ["container"] = SeededSite.Home.ToString("N"),
            ["locale"] = "en",
        };
        foreach (var (field, value) in changes)
        {
            if (value is null)
            {
                body.Remove(field);
            }
            else
            {
                body[field] = value;
            }
        }

        return body;
    }

    /// A version of Welcome (published in en) in a new locale.
    public static Dictionary<string, string> NewLocale(string locale, params (string Field, string? Value)[] changes)
        => NewItem([("key", SeededSite.Welcome.ToString("N")), ("blueprint", null), ("container", null), ("locale", locale), .. changes]);
}
