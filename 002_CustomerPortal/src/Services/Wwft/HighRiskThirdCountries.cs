namespace CustomerPortal.Services.Wwft;

/// <summary>
/// The list of high-risk third countries the Wwft refers to (art. 1 lid 3
/// sub g, art. 8 lid 2, art. 9). Art. 9 lid 2 says <i>which</i> countries: the delegated
/// act of the European Commission, EU 2016/1675, as amended, in force from 29 January 2026.
/// </summary>
public static class HighRiskThirdCountries
{
    /// <summary>
    /// ISO 3166-1 alpha-2. The AMLR names high-risk third countries in chapter III
    /// (art. 29-31, 34).
    /// </summary>
    public static readonly IReadOnlyList<string> Codes =
    [
        "AF", "AO", "BO", "CD", "CI", "CM", "DZ", "HT", "IR", "KE", "KP", "LA", "LB",
        "MC", "MM", "NA", "NP", "RU", "SS", "SY", "TT", "VE", "VG", "VN", "VU", "YE"
    ];

    /// <summary>Art. 9 is tested against it from this date.</summary>
    public static readonly DateOnly InForceSince = new(2026, 1, 29);

    /// <summary>
    /// Printed with the list so a review shows which version of the delegated act it was tested
    /// against; change it together with Codes and InForceSince.
    /// </summary>
    public const string Version =
        "Delegated Regulation (EU) 2016/1675 as amended by (EU) 2026/46 and (EU) 2026/83, in force from 29 January 2026";

    /// <summary>
    /// Codes on the list missing from <paramref name="current"/>, and codes in
    /// <paramref name="current"/> no longer on the list.
    /// </summary>
    public static (List<string> Added, List<string> Removed) Compare(IEnumerable<string> current)
    {
        // Upper-cased so "ru" and "RU" match the list; duplicates in the input collapse here. A
        // null entry throws. Codes itself is compared as is and must stay upper-case.
        var now = current.Select(c => c.ToUpperInvariant()).ToHashSet();
        // Added keeps the order of Codes; Removed is sorted ordinally so the result does not
        // depend on the input order. Both are empty when the input matches the list exactly.
        return ([.. Codes.Where(c => !now.Contains(c))],
                [.. now.Where(c => !Codes.Contains(c)).Order()]);
    }
}
