/*
 * Validates culture names and turns them into CultureInfo objects, treating a null or empty name
 * as the invariant culture only when the caller allows it. The TryGet overloads report failure
 * through a false result instead of an exception. IsValidName runs cheap length and pattern checks
 * first and only then tries construction, so a name passes only if .NET actually knows that
 * culture.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Dalnonix.Cms.Extensions;

internal static partial class CultureInfoExtensions
{
    private const int MinimumCultureLength = 2;
    
    /// <summary>
    /// Upper bound checked before the pattern: "en-US" has 5 characters and goes on to the regex,
    /// while any name over 17 characters is rejected without building a culture.
    /// </summary>
    private const int MaximumCultureLength = 17;
    
    // BCP-47 / RFC-5646 canonical language tag (structural partial = culture name).
    // Permissive superset; actual validity is confirmed by CultureInfo (creation = truth).
    [GeneratedRegex("^[a-zA-Z]{2,3}(-[a-zA-Z]{4})?(-([a-zA-Z]{2}|[0-9]{3}))?(-([a-zA-Z0-9]{5,8}|[0-9][a-zA-Z0-9]{3}))*$", RegexOptions.CultureInvariant)]
    private static partial Regex Bcp47Regex { get; }
    
    public static bool IsNullOrInvariant(CultureInfo? culture)
        => (culture is null) || culture.Equals(CultureInfo.InvariantCulture);

    /// <summary>
    /// Same semantics as CultureInfo.GetCultureInfo but without registration in CultureInfo.
    /// </summary>
    public static bool TryGet(string? name, [MaybeNullWhen(false)]out CultureInfo culture)
    {
        // The invariant fallback is off here, so a null or empty name returns false.
        return TryGet(name, false, out culture);
    }

    /// <summary>
    /// Same semantics as CultureInfo.GetCultureInfo but without registration in CultureInfo. 
    /// </summary>
    /// <param name="name">Culture name</param>
    /// <param name="mayBeInvariant">If is to return true for null or empty culture name.</param>
    /// <param name="culture">The created culture, or null when unsuccessful</param>
    /// <returns>true if the CultureInfo could be constructed; otherwise, false.</returns>
    public static bool TryGet(string? name, bool mayBeInvariant, [MaybeNullWhen(false)]out CultureInfo culture)
    {
        if (string.IsNullOrEmpty(name))
        {
            if (mayBeInvariant)
            {
                culture = CultureInfo.InvariantCulture;
                return true;
            }
        }
        else
        {
            try
            {
                // Passing false ignores the user's regional overrides from the operating system,
                // and each call creates a new instance rather than returning a shared cached one.
                culture = new CultureInfo(name, false);
                return true;
            }
            catch (CultureNotFoundException)
            {
            }
        }

        culture = null;
        return false;
    }
    
    public static bool IsValidName(string? name, bool mayBeInvariant = false)
    {
        if (string.IsNullOrEmpty(name))
        {
            return mayBeInvariant;
        }

        int length = name.Length;

        if (length < MinimumCultureLength
            || length > MaximumCultureLength
            || !Bcp47Regex.IsMatch(name))
        {
            return false;
        }

        try
        {
            // Construction is the final test. Only CultureNotFoundException is turned into false,
            // so any other exception reaches the caller.
            _ = new CultureInfo(name, false);
            return true;
        }
        catch (CultureNotFoundException)
        {
            return false;
        }
    }

}
