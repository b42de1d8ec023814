using System.Text.RegularExpressions;

namespace CustomerPortal.Services.SecureMessages;

/// <summary>
/// Telephone normaliser for mobile numbers. Always returns E.164 (+31...) or null if the number
/// cannot be salvaged.
/// </summary>
public static partial class PhoneNumbers
{
    [GeneratedRegex(@"[\s\-\.\/]")]
    private static partial Regex Separators();

    /// <summary>Normalises a value to E.164. Returns null if it is empty or clearly invalid.</summary>
    public static string? NormalizeMobile(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return null;

        // Spaces, hyphens, dots and slashes are stripped; parentheses are kept so the "(0)" trunk
        // form can still be recognised.
        var cleaned = Separators().Replace(input.Trim(), "");
        // Remove the trunk-zero form: +31 (0)6 …
        cleaned = cleaned.Replace("(0)", "", StringComparison.Ordinal);

        // A 00 prefix becomes +.
        if (cleaned.StartsWith("00", StringComparison.Ordinal))
            cleaned = "+" + cleaned[2..];

        // Without a plus sign only two Dutch mobile shapes are accepted; every other local or
        // foreign form returns null.
        if (!cleaned.StartsWith('+'))
        {
            // Local mobile number: 06########.
            if (cleaned.Length == 10 && cleaned.StartsWith("06", StringComparison.Ordinal)
                && cleaned.All(char.IsAsciiDigit))
            {
                // The trunk zero is dropped: "0612345678" becomes "+31612345678".
                return "+31" + cleaned[1..];
            }
            // A Dutch number typed without the plus sign, such as "31612345678", is accepted as
            // is.
            if (cleaned.Length == 11 && cleaned.StartsWith("316", StringComparison.Ordinal)
                && cleaned.All(char.IsAsciiDigit))
            {
                return "+" + cleaned;
            }
            return null;
        }

        var digits = cleaned[1..];
        // E.164 allows at most 15 digits and a country code never starts with zero.
        if (!digits.All(char.IsAsciiDigit) || digits.Length is < 8 or > 15 || digits[0] == '0')
            return null;

        // Dutch numbers: we remove a possible trunk zero after the country code.
        if (digits.StartsWith("31", StringComparison.Ordinal))
        {
            // "+310612345678" has 12 digits with a zero after 31, and becomes "+31612345678".
            if (digits.Length == 12 && digits[2] == '0')
                digits = "31" + digits[3..];
            // Dutch numbers must be mobile: 31, then 6, then 8 digits. Landlines are rejected.
            if (digits.Length != 11 || digits[2] != '6') return null;
            return "+" + digits;
        }

        // Foreign numbers only pass the length and digit checks above.
        return "+" + digits;
    }

    /// <summary>Presentation format: “+31 6 1234 5678”.</summary>
    public static string Display(string? number)
    {
        // Only a 12-character Dutch mobile number is split into groups; any other value is
        // returned unchanged.
        if (number is { Length: 12 } && number.StartsWith("+316", StringComparison.Ordinal))
            return "+31 6 " + number[4..8] + " " + number[8..];
        return number ?? "";
    }

    /// <summary>Masked for recipient lists: “+31 6 •••• 6543”.</summary>
    public static string Masked(string? number)
    {
        // Four characters or fewer would leave nothing to hide, so an empty string is returned.
        if (number is not { Length: > 4 } value) return "";
        return (value.StartsWith("+316", StringComparison.Ordinal)
            ? "+31 6 •••• "
            : value[..3] + " •••• ")
            + value[^4..];
    }

    /// <summary>E.164 → international notation for the text-message gateway
    /// (0031612345678).</summary>
    public static string ForCm(string normalized) => "00" + normalized.TrimStart('+');
}
