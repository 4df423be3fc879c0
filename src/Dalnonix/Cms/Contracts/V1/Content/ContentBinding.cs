/*
 * Links content to its source: the content type binding it was created through, the locales that
 * binding covers (compared ignoring case), and the source item with the locale it was taken from.
 */
using System.Text.Json.Serialization;

namespace Dalnonix.Cms.Contracts.V1.Content;

public sealed record ContentBinding
{
    /// The key of the content type binding.
    public string ContentTypeBinding { get; init; } = "";

    public IReadOnlyList<string> Locales { get; init; } = [];

    /// The source item's key.
    public string Source { get; init; } = "";

    public string SourceLocale { get; init; } = "";

    [JsonIgnore]
    public int Count => Locales.Count;

    public bool ContainsKey(string locale) => Locales.Contains(locale, StringComparer.OrdinalIgnoreCase);
}
