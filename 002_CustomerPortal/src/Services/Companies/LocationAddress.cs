using CustomerPortal.Data;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// The identity key of an address: country + postcode + house number (+ addition). Case, spaces, slashes,
/// dots and dashes are ignored, so "2514av" == "2514 AV" and "105A" == "105 A" give the same key.
/// The key is computed, never stored.
/// </summary>
public static partial class LocationAddress
{
    /// <summary>The key, or null when there is no usable postcode + number. Country is upper-cased and empty = NL.</summary>
    public static string? Key(string? postcode, string? houseNumber, string? addition, string? country)
    {
        // A blank country counts as NL, so a record without a country and one with "nl" give the
        // same key.
        var c = string.IsNullOrWhiteSpace(country) ? "NL" : country.Trim().ToUpperInvariant();
        // Dutch postcodes are normalized first, so sloppy spellings (1184HC · 1184 hc) end up the same.
        var pc = Squash(c == "NL" ? DutchNumbers.NormalizePostcode(postcode, "NL") : postcode);
        // Without a postcode there is no key, even when the house number is present.
        if (pc.Length == 0)
        {
            return null;
        }
        // The key cuts the number at the first non-digit and normalizes the tail: "105 A" → 105|A.
        // Leading zeros are noise (007 == 7).
        var nr = (CompanyLocation.JoinNumber(houseNumber, addition) ?? "").Trim();
        var end = 0;
        while (end < nr.Length && char.IsAsciiDigit(nr[end]))
        {
            end++;
        }
        var digits = nr[..end].TrimStart('0');
        // A number of only zeros or no leading digit at all, such as "A12", gives no key, so such
        // addresses never match each other.
        if (digits.Length == 0)
        {
            return null;
        }
        // Example: "2514av", "0105", " a", "nl" gives "NL|2514AV|105|A"; an empty addition leaves
        // a trailing bar, "NL|2514AV|105|".
        return $"{c}|{pc}|{digits}|{Squash(nr[end..])}";
    }

    public static string? Key(CompanyLocation l) => Key(l.Postcode, l.HouseNumber, l.HouseNumberAddition, l.Country);

    /// <summary>
    /// A profile carries no separate addition, so any addition must already be part of its house
    /// number.
    /// </summary>
    public static string? Key(CompanyProfile p) => Key(p.Postcode, p.HouseNumber, null, p.Country);

    /// <summary>True when both are addresses and answer the same building — the "part of this group" test.</summary>
    public static bool Same(CompanyLocation a, CompanyLocation b) => Key(a) is { } k && k == Key(b);

    /// <summary>
    /// The address key out of a single Dutch address line such as "Street 7A, 1234 AB Town". The digits
    /// before the postcode are the number, the letters or dash part after them its addition; the street
    /// name in front of them is not part of the key. Postal lines (PO boxes) give no key.
    /// </summary>
    public static string? KeyFromText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || IsPostal(text))
        {
            return null;
        }
        var m = OneLine().Match(text);
        // The postcode is passed as digits plus letters with a space, so the Dutch normalizer sees
        // a regular postcode; the country is fixed to NL because the pattern only matches Dutch
        // postcodes.
        return m.Success ? Key(m.Groups["pc"].Value + " " + m.Groups["pl"].Value, m.Groups["nr"].Value, m.Groups["add"].Value, "NL") : null;
    }

    /// <summary>True when either number is empty, or both are the same after trimming.</summary>
    public static bool NumbersAgree(string? a, string? b) => string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b) || a.Trim() == b.Trim();

    /// <summary>True for the lines that must never become someone's street address: PO boxes and reply
    /// numbers ("Postbus 3027", "Antwoordnummer 122", "P.O. Box 5050", "P O BOX 790").</summary>
    public static bool IsPostal(string? street) => !string.IsNullOrWhiteSpace(street) && PostalPattern().IsMatch(street);

    /// <summary>
    /// Keeps only letters and digits, so spaces, slashes, dots and dashes drop out; null gives an
    /// empty string.
    /// </summary>
    private static string Squash(string? text) => new((text ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// The one-second timeout makes a slow match throw instead of running on.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(?i)\b(postbus|antwoordnummer|p\.?\s?o\.?\s?box)\b", System.Text.RegularExpressions.RegexOptions.None, 1000)]
    private static partial System.Text.RegularExpressions.Regex PostalPattern();

    /// <summary>A house number, an optional addition (one to three letters and/or a dash part of up to four
    /// characters) and a Dutch postcode on one line. Only spaces and tabs may separate the parts, and the
    /// number may not start with a zero or follow another digit.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(?<![\d])(?<nr>[1-9]\d{0,4})(?<add>(?:[ \t]?[A-Za-z]{1,3}\b)?(?:[ \t]?-[ \t]?[A-Za-z0-9]{1,4})?)[ \t]*,?[ \t]*(?<pc>[1-9]\d{3})[ \t]?(?<pl>[A-Za-z]{2})\b", System.Text.RegularExpressions.RegexOptions.None, 1000)]
    private static partial System.Text.RegularExpressions.Regex OneLine();
}
