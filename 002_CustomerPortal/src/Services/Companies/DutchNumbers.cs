using System;
using System.Collections.Generic;
using System.Linq;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// The Dutch company numbers, reduced to one way of being written: a kvk number, an RSIN, a vestigingsnummer,
/// a VAT number, an IBAN and a postcode. A value that cannot be read as such a number gives null.
/// </summary>
public static partial class DutchNumbers
{
    /// <summary>The eight digits of a kvk number, and only those. The dots and the prefix KVK are not the number.</summary>
    public static string? NormalizeKvk(string? value)
    {
        // Every non-digit is dropped, so "KVK 1234.5678" gives "12345678".
        var digits = Digits(value);
        return digits.Length == 8 ? digits : null;
    }

    public static bool IsValidKvk(string? value) => NormalizeKvk(value) is not null;

    /// <summary>
    /// A kvk number as typed: only digits, spaces and dots are allowed; anything else gives null.
    /// </summary>
    public static string? ParseTypedKvk(string? value)
    {
        // Unlike NormalizeKvk, a typed letter such as the KVK prefix rejects the value.
        if (value is not null && !value.Any(c => !char.IsAsciiDigit(c) && c != ' ' && c != '.')) return NormalizeKvk(value);
        return null;
    }

    /// <summary>
    /// The nine digits of an RSIN, and only those. Dots and spaces do not change the number.
    /// </summary>
    public static string? NormalizeRsin(string? value)
    {
        var digits = Digits(value);
        return digits.Length == 9 ? digits : null;
    }

    /// <summary>
    /// The twelve digits of a vestigingsnummer, and only those, whatever separators were typed.
    /// </summary>
    public static string? NormalizeVestigingsnummer(string? value)
    {
        var digits = Digits(value);
        return digits.Length == 12 ? digits : null;
    }

    /// <summary>
    /// The compact, upper-case VAT number: an EU country prefix, then 2 to 13 letters and digits.
    /// A Dutch one must also pass <see cref="IsValidDutchVat"/>. A value that is not valid gives null.
    /// </summary>
    public static string? NormalizeVat(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var compact = Compact(value).ToUpperInvariant();
        if (!EuVatPattern().IsMatch(compact)) return null;
        // Only Dutch numbers get the checksum test; other EU numbers pass on their pattern alone.
        return compact.StartsWith("NL", StringComparison.Ordinal) && !IsValidDutchVat(compact) ? null : compact;
    }

    public static bool IsValidVat(string? value) => NormalizeVat(value) is not null;

    /// <summary>
    /// Passes with either the elfproef on the nine digits after NL or a mod-97 of the whole value
    /// equal to 1.
    /// </summary>
    public static bool IsValidDutchVat(string compact) =>
        DutchVatPattern().IsMatch(compact) && (ElevenTest(compact.AsSpan(2, 9)) || Mod97(compact) == 1);

    /// <summary>
    /// Elfproef over nine digits: the first eight weighted nine down to two, minus the ninth, must divide by eleven.
    /// All zeros never pass.
    /// </summary>
    static bool ElevenTest(ReadOnlySpan<char> digits)
    {
        // Without this nine zeros would give a sum of 0 and pass.
        if (digits.IndexOfAnyExcept('0') < 0) return false;
        var sum = 0;
        // For 123456782: 1·9+2·8+3·7+4·6+5·5+6·4+7·3+8·2 = 156, minus 2 is 154 = 14·11, so it
        // passes.
        for (var i = 0; i < 8; i++) sum += (digits[i] - '0') * (9 - i);
        sum -= digits[8] - '0';
        return sum % 11 == 0;
    }

    /// <summary>
    /// The compact, upper-case IBAN (ISO 13616): country code, check digits, then a national part up to 30 long.
    /// Checked against the length for the known countries, and always with the mod-97.
    /// </summary>
    public static string? NormalizeIban(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var compact = Compact(value).ToUpperInvariant();
        if (!IbanPattern().IsMatch(compact)) return null;
        // A country missing from IbanLengths skips the length check and relies on the pattern and
        // mod-97.
        if (IbanLengths.TryGetValue(compact[..2], out var length) && compact.Length != length) return null;
        // The four leading characters move to the end before the mod-97, as ISO 13616 checks them.
        return Mod97(compact[4..] + compact[..4]) != 1 ? null : compact;
    }

    public static bool IsValidIban(string? value) => NormalizeIban(value) is not null;

    /// <summary>The grouping on a bank statement: four characters, a space between groups.</summary>
    public static string FormatIban(string? iban)
    {
        var compact = Compact(iban).ToUpperInvariant();
        // A last group of fewer than four keeps its own length: 18 characters give four groups of
        // 4 and one of 2.
        return string.Join(' ', Enumerable.Range(0, (compact.Length + 3) / 4).Select(i => compact.Substring(i * 4, int.Min(4, compact.Length - i * 4))));
    }

    /// <summary>
    /// The country code and the last four characters, the rest masked, grouped as on a bank statement.
    /// </summary>
    public static string MaskIban(string? iban)
    {
        var compact = Compact(iban).ToUpperInvariant();
        // Six or more characters are needed to keep two in front and four at the end.
        return compact.Length < 6
            ? compact
            : FormatIban(compact[..2] + new string('•', compact.Length - 6) + compact[^4..]);
    }

    /// <summary>
    /// A Dutch postcode as "1234 AB", or null when it is not one; other countries keep the trimmed value.
    /// </summary>
    public static string? NormalizePostcode(string? value, string? country)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var trimmed = value.Trim();
        // A null or other country skips all checks and keeps the value as trimmed.
        if (!string.Equals(country, "NL", StringComparison.OrdinalIgnoreCase)) return trimmed;
        var compact = Compact(trimmed).ToUpperInvariant();
        if (!DutchPostcodePattern().IsMatch(compact)) return null;
        // "1234ab" becomes "1234 AB".
        return compact[..4] + " " + compact[4..];
    }

    /// <summary>The remainder after dividing by 97, letters counting as 10 to 35; -1 for any other sign.</summary>
    public static int Mod97(string value)
    {
        var remainder = 0;
        foreach (var c in value)
        {
            // Lower-case letters count as other signs and give -1, so callers upper-case first.
            var digit = char.IsAsciiDigit(c) ? c - '0' : char.IsAsciiLetterUpper(c) ? c - 'A' + 10 : -1;
            if (digit < 0) return -1;
            // A letter value of 10 to 35 has two digits, so the remainder shifts by 100 instead of
            // 10.
            remainder = digit >= 10 ? (remainder * 100 + digit) % 97 : (remainder * 10 + digit) % 97;
        }
        return remainder;
    }

    private static string Digits(string? value) => new((value ?? "").Where(char.IsAsciiDigit).ToArray());

    private static string Compact(string? value) => new((value ?? "").Where(c => !char.IsWhiteSpace(c) && c != '.' && c != '-').ToArray());

    /// <summary>
    /// Total IBAN lengths, check digits and country code included.
    /// </summary>
    private static readonly Dictionary<string, int> IbanLengths = new(StringComparer.Ordinal)
    {
        ["NL"] = 18, ["BE"] = 16, ["DE"] = 22, ["FR"] = 27, ["LU"] = 20, ["GB"] = 22, ["ES"] = 24, ["IT"] = 27,
        ["AT"] = 20, ["CH"] = 21, ["DK"] = 18, ["SE"] = 24, ["NO"] = 15, ["PL"] = 28, ["IE"] = 22, ["PT"] = 25,
        ["FI"] = 18,
    };
}
