using System.Globalization;
using System.Text.RegularExpressions;

namespace CustomerPortal.Services.Woz;

/// <summary>
/// A Kadaster WOZ request: a postcode and house number, optionally narrowed to a BAG
/// number designation or addressable object id.
/// </summary>
public sealed record WozQuery(
    string Postcode,
    int? Huisnummer,
    string? Huisletter,
    string? Huisnummertoevoeging,
    string? NummeraanduidingIdentificatie = null,
    string? AdresseerbaarObjectIdentificatie = null)
{
    /// <summary>
    /// Returns null when the postcode or house number cannot be parsed; a parsed query never
    /// carries BAG ids, so its path always falls back to the address lookup.
    /// </summary>
    public static WozQuery? FromAddress(string postcode, string? houseNumber, string? addition = null)
    {
        // Spaces are dropped and letters upper-cased first, so "1234 ab" passes the check as
        // "1234AB".
        var pc = (postcode ?? "").Replace(" ", "").ToUpperInvariant();
        if (!Regex.IsMatch(pc, @"^[1-9][0-9]{3}[A-Z]{2}$")) return null;

        // The house number may come with its letter/addition in the same bit ("45-A", "45A") —
        // BAG keeps them apart, the user types them as one string.
        var num      = Regex.Match((houseNumber + " " + addition).Trim(), @"^(\d{1,5})\s*-?\s*([A-Za-z0-9 -]*)$");
        // The regex allows up to five digits, but "0" or "00012" still needs the range check: 0 is
        // rejected, 00012 becomes 12.
        if (!num.Success || !int.TryParse(num.Groups[1].Value, out var n) || n is < 1 or > 99999)
            return null;

        string? letter = null, tail = null;
        // Spaces and dashes are dropped, so "45 - A" and "45A" give the same rest.
        var rest = Regex.Replace(num.Groups[2].Value, @"[ -]", "");
        if (rest.Length > 0)
        {
            // A single leading letter is the house letter; whatever follows is the addition.
            if (char.IsLetter(rest[0]) && (rest.Length == 1 || !char.IsLetter(rest[1])))
            { letter = rest[..1].ToUpperInvariant(); rest = rest[1..]; }
            if (rest.Length > 0)
            {
                // An addition longer than four characters makes the whole query null rather than
                // being cut short.
                if (rest.Length > 4) return null;
                tail = rest;
            }
        }
        return new WozQuery(pc, n, letter, tail);
    }

    /// The address line sent to Kadaster, e.g. "1234AB 12A-1".
    public string AddressText() =>
        $"{Postcode} {Huisnummer?.ToString(CultureInfo.InvariantCulture)}{Huisletter}{(string.IsNullOrEmpty(Huisnummertoevoeging) ? "" : "-" + Huisnummertoevoeging)}".Trim();

    /// The endpoint per BAG id rung, strictest first.
    public string PathAndQuery() =>
        !string.IsNullOrEmpty(NummeraanduidingIdentificatie)        ? "/Api/Nummeraanduiding/" + Uri.EscapeDataString(NummeraanduidingIdentificatie)
        : !string.IsNullOrEmpty(AdresseerbaarObjectIdentificatie)   ? "/Api/AdresseerbaarObject/" + Uri.EscapeDataString(AdresseerbaarObjectIdentificatie)
        : "/Api/Adres?adres=" + Uri.EscapeDataString(AddressText());
}
