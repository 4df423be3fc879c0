/*
 * Content keys are a content item's Guid written as 32 hex digits without hyphens (format "N").
 */
namespace Dalnonix.Cms.Contracts.V1.Content;

public static class ContentKey
{
    public static string FormatAsKey(Guid guid) => guid.ToString("N");

    public static bool TryParseToGuid(ReadOnlySpan<char> key, out Guid guid) => Guid.TryParseExact(key, "N", out guid);

    /// <summary>
    /// Leaves <paramref name="guid"/> as it was when the key does not parse.
    /// </summary>
    public static bool TryParseToGuid(string key, ref Guid guid)
    {
        if (!TryParseToGuid(key, out Guid parsed))
        {
            return false;
        }

        guid = parsed;
        return true;
    }
}
