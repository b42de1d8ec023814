using System.Linq;

namespace CustomerPortal.Services.Rvo;

/// <summary>
/// Maps a company's postcode to its province and finds the provinces a funding's text names.
/// RVO regions are whole provinces.
/// </summary>
public static class RvoRegions
{
    /// <summary>
    /// The twelve provinces.
    /// </summary>
    public static readonly string[] Provinces =
    [
        "Groningen", "Friesland", "Drenthe", "Overijssel", "Flevoland", "Gelderland",
        "Utrecht", "Noord-Holland", "Zuid-Holland", "Zeeland", "Noord-Brabant", "Limburg"
    ];

    // Postcode digit ranges → province.
    private static readonly (int From, int To, string Province)[] Ranges =
    [
        (1000, 1299, "Noord-Holland"), (1300, 1379, "Flevoland"), (1380, 2199, "Noord-Holland"),
        (2200, 3399, "Zuid-Holland"),  (3400, 3769, "Utrecht"),   (3770, 3899, "Gelderland"),
        (3900, 3999, "Utrecht"),       (4000, 4119, "Gelderland"),(4120, 4199, "Utrecht"),
        (4200, 4299, "Zuid-Holland"),  (4300, 4599, "Zeeland"),   (4600, 5299, "Noord-Brabant"),
        (5300, 5399, "Gelderland"),    (5400, 5799, "Noord-Brabant"),
        (5800, 6499, "Limburg"),       (6500, 7399, "Gelderland"), (7400, 7799, "Overijssel"),
        (7800, 7999, "Drenthe"),
        (8000, 8199, "Overijssel"), (8200, 8259, "Flevoland"), (8260, 8299, "Overijssel"),
        (8300, 8399, "Flevoland"),  (8400, 9299, "Friesland"), (9300, 9499, "Drenthe"),
        (9500, 9999, "Groningen")
    ];

    /// <summary>
    /// First four digits of a postcode → province. <c>null</c> for anything unreadable.
    /// </summary>
    public static string FromPostcode(string postcode)
    {
        // Only the leading run of ASCII digits is read after trimming, so "1234 AB" gives 1234,
        // while "AB 1234" gives an empty run and null.
        var digits = new string((postcode ?? "").Trim().TakeWhile(char.IsAsciiDigit).ToArray());
        // Exactly four digits are required; a three- or five-digit run is unreadable rather than
        // padded or cut.
        if (digits.Length != 4 || !int.TryParse(digits, out var n))
        {
            return null;
        }

        // The ranges are ascending and do not overlap, so the first hit is the only hit; every
        // value from 1000 to 9999 lands in one.
        foreach (var (from, to, province) in Ranges)
        {
            if (n >= from && n <= to)
            {
                return province;
            }
        }

        // Reached for 0000 to 0999, which no range covers.
        return null;
    }

    /// <summary>
    /// The provinces a normalised text names.
    /// </summary>
    public static System.Collections.Generic.List<string> Named(string normalizedText)
    {
        var found = new System.Collections.Generic.List<string>();

        foreach (var region in Provinces)
        {
            var w = RvoMatching.Words(region);

            // 'Utrecht' and 'Groningen' as a bare word are both the province and the city, so
            // they only count when preceded by 'provincie'.
            bool needsProvince = region == "Groningen" || region == "Utrecht";
            // Each form is padded with spaces on both sides, so the text is expected to carry a
            // leading and trailing space, or a name at either edge is missed.
            string prefix = needsProvince ? " provincie " + w + " " : " " + w + " ";

            // The second check lets "provincie X" count for every province; for Groningen and
            // Utrecht it repeats the first.
            if (normalizedText.Contains(prefix, System.StringComparison.Ordinal) ||
                normalizedText.Contains(" provincie " + w + " ", System.StringComparison.Ordinal))
            {
                found.Add(region);
            }
        }

        return found;
    }
}
