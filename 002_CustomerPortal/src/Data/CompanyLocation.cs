/*
 * Entity for one address of a customer, with two static helpers that turn separate number and
 * addition fields into one house-number text and back. JoinNumber builds the text and SplitNumber
 * parses it.
 */
namespace CustomerPortal.Data;

public class CompanyLocation
{
    public Guid Id { get; set; }
    public Guid CustomerId { get; set; }

    public string? Name { get; set; }

    public string? Street { get; set; }

    public string? HouseNumber { get; set; }
    public string? HouseNumberAddition { get; set; }

    public string? Postcode { get; set; }

    public string? City { get; set; }

    public string Country { get; set; } = "NL";

    public string? Vestigingsnummer { get; set; }
    public bool IsMain { get; set; }
    public bool IsActive { get; set; } = true;

    public string? Phone { get; set; }
    public string? Email { get; set; }

    public LocationSource Source { get; set; }

    public DateTimeOffset? KvkFetchedAt { get; set; }

    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>
    /// Blank parts count as missing and the rest are trimmed; if one part is missing, the other is
    /// returned alone. A letter addition is attached directly unless its second character is also a
    /// letter: 12 + A gives 12A, 12 + bis gives 12 bis, 12 + 3 gives 12-3.
    /// </summary>
    public static string? JoinNumber(string? number, string? addition)
    {
        number = string.IsNullOrWhiteSpace(number) ? null : number.Trim();
        addition = string.IsNullOrWhiteSpace(addition) ? null : addition.Trim();

        if (addition is null)
            return number;
        if (number is null)
            return addition;

        if (char.IsLetter(addition[0]))
            return addition.Length > 1 && char.IsLetter(addition[1])
                ? number + " " + addition
                : number + addition;
        return number + "-" + addition;
    }

    /// <summary>
    /// Splits after the leading ASCII digits and strips spaces and hyphens from the front of the
    /// rest: 12-3 gives (12, 3) and 12 bis gives (12, bis). Text with no leading digit, or only
    /// digits, comes back whole as the number, so A12 gives (A12, null), and 12- gives (12, null).
    /// </summary>
    public static (string? Number, string? Addition) SplitNumber(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return (null, null);

        text = text.Trim();
        var i = 0;
        while (i < text.Length && char.IsAsciiDigit(text[i]))
            i++;

        if (i == 0 || i == text.Length)
            return (text, null);

        var addition = text[i..].TrimStart(' ', '-');
        return (text[..i], addition.Length > 0 ? addition : null);
    }
}
