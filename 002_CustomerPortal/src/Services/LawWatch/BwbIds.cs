using System.Text.RegularExpressions;

namespace CustomerPortal.Services.LawWatch;

/// <summary>The identifiers of the basic law database (BWB) of wetten.overheid.nl, like BWBR0011353.</summary>
public static partial class BwbIds
{
    [GeneratedRegex("^BWB[RV][0-9]{7}$")]
    private static partial Regex Pattern();

    public static bool IsValid(string? id) => id is not null && Pattern().IsMatch(id);

    /// <summary>The id in upper case without spaces; null when it is no BWB id.</summary>
    public static string? Normalize(string? id)
    {
        var value = id?.Trim().ToUpperInvariant();
        return IsValid(value) ? value : null;
    }
}
