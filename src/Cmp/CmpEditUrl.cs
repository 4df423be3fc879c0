/*
 * Builds a link that opens a content item, or one version of it, in the edit view.
 */
using System;

namespace Dalnonix.Cms.Service.V1.Internal.Cmp;

/// Builds where the edit view opens a piece of content, given its key, locale and version.
internal static class CmpEditUrl
{
    /// Where the edit view lives.
    private const string EditViewPath = "/ui/cms";

    /// The context the page opens the item through.
    private const string ContentContext = "epi.cms.contentdata:///";

    /// The locale and the version are left out of the link when they are empty.
    public static string Create(string key, string locale, string version)
    {
        var language = locale.Length > 0 ? $"?language={Uri.EscapeDataString(locale)}" : "";
        var reference = version.Length > 0 ? $"{key}/{version}" : key;
        // Example: key "k1", locale "en", version "2" gives "/ui/cms?language=en#context="
        // followed by ContentContext and "k1/2"; only the locale is escaped.
        return $"{EditViewPath}{language}#context={ContentContext}{reference}";
    }
}
