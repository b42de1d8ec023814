using System.Globalization;

namespace CustomerPortal.Services.Licensing;

/// <summary>
/// The operator's upgrade price as published in prijs.ini. The supplier publishes the file; this
/// portal only reads it, so the product does not hard-code a price.
/// </summary>
public sealed record PriceSheet(decimal Fixed, decimal PerClient, string? Text, DateOnly? From)
{
    /// <summary>
    /// The largest file read — a few lines are all a price sheet is; a longer answer is refused.
    /// </summary>
    public const int MaxBytes = 16_384;

    private const int MaxText = 1000;
    private const decimal MaxAmount = 1_000_000;

    /// <summary>
    /// Reads the price file's own INI: <c>key = value</c> lines under the file's own sections,
    /// with <c>#</c> and <c>;</c> starting a comment. Sections are its own grouping, not ours, and
    /// anything the portal does not know is ignored so the file can grow new values.
    /// </summary>
    /// <exception cref="FormatException">The file has no amounts, or one is not a number.</exception>
    public static PriceSheet Parse(string content)
    {
        // Length counts characters, not bytes, so this check is on the decoded text.
        if (content.Length > MaxBytes)
            throw new FormatException("The price file is too large.");
        decimal? fixedAmount = null, perClient = null;
        string? text = null;
        DateOnly? from = null;
        // Every line-ending style is accepted; a byte order mark is dropped at the start and again
        // per line below.
        foreach (var raw in content.TrimStart('\uFEFF').Split(["\r\n", "\n", "\r"], StringSplitOptions.None))
        {
            var line = raw.Trim().TrimStart('\uFEFF');
            // Section headers are skipped, so a key counts wherever it appears and the last
            // occurrence wins.
            if (line.Length == 0 || line[0] is '#' or ';' or '[')
                continue;
            var split = line.IndexOf('=');
            // A line with no '=' or an empty key is ignored rather than refused.
            if (split <= 0)
                continue;
            var key = line[..split].Trim().ToLowerInvariant();
            var value = line[(split + 1)..].Trim();
            switch (key)
            {
                case "fixed":
                    fixedAmount = Amount(key, value);
                    break;
                case "var":
                    perClient = Amount(key, value);
                    break;
                case "text":
                    // Text keeps any '#' or ';' it holds; only dates and amounts drop a trailing
                    // comment.
                    text = Clean(Unquote(value));
                    break;
                case "vanaf":
                    // An empty date leaves the start date unset instead of failing.
                    from = Date(Unquote(WithoutComment(value)));
                    break;
            }
        }
        // Both amounts are required; text and date are optional.
        if (fixedAmount is null || perClient is null)
            throw new FormatException("The price file has no 'fixed' and 'var' amounts.");
        return new PriceSheet(fixedAmount.Value, perClient.Value, text, from);
    }

    /// <summary>
    /// The price for a number of client records: the fixed part plus each variable part.
    /// Rounded to the cent, so the result reads as money.
    /// </summary>
    public static decimal Total(decimal fixedAmount, decimal perClient, int clients)
        => decimal.Round(fixedAmount + clients * perClient, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Only matching outer quotes are removed, so "5,50' is left as it is.
    /// </summary>
    private static string Unquote(string value)
        => value.Length >= 2 && (value[0] is '"' or '\'') && value[^1] == value[0]
            ? value[1..^1].Trim()
            : value;

    /// <summary>Text from the first <c>#</c> or <c>;</c> on, for values whose file holds it unquoted.</summary>
    private static string WithoutComment(string value)
    {
        var comment = value.IndexOfAny(['#', ';']);
        return (comment < 0 ? value : value[..comment]).Trim();
    }

    /// <exception cref="FormatException">Not a plain amount such as <c>5,50</c> or <c>5.5</c>.</exception>
    private static decimal Amount(string key, string value)
    {
        // Currency marks and spaces, including non-breaking ones, are removed before parsing, so
        // "€ 1 234,50" reads 1234.50.
        var text = Unquote(WithoutComment(value)).Replace("€", "").Replace("EUR", "", StringComparison.OrdinalIgnoreCase)
            .Replace(" ", "").Replace("\u00A0", "");
        // The last separator is the decimal one, so 1.234,50 and 1,234.50 both read 1234.5.
        var comma = text.LastIndexOf(',');
        var dot = text.LastIndexOf('.');
        // With both separators present the other one groups and is removed; a single separator
        // is always read as the decimal one.
        text = comma >= 0 && dot >= 0
            ? comma > dot ? text.Replace(".", "").Replace(',', '.') : text.Replace(",", "")
            : text.Replace(',', '.');
        // Signs and exponents are refused, and amounts above one million are refused too.
        if (!decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount)
            || amount is < 0 or > MaxAmount)
            throw new FormatException($"The price file has an amount that is not a number: {key}={value}");
        return amount;
    }

    /// <exception cref="FormatException">Not a <c>yyyy-MM-dd</c> date.</exception>
    private static DateOnly? Date(string value)
    {
        if (value.Length == 0)
            return null;
        // Day-first dates are also accepted, so 01-03-2025 and 2025-03-01 both read the same day.
        if (DateOnly.TryParseExact(value, ["yyyy-MM-dd", "yyyy-M-d", "dd-MM-yyyy", "d-M-yyyy"],
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return date;
        throw new FormatException($"The price file has a date that is not yyyy-MM-dd: vanaf={value}");
    }

    private static string? Clean(string value)
    {
        // Control characters such as tabs are dropped, then the text is cut to its maximum length.
        var clean = new string(value.Where(c => !char.IsControl(c)).ToArray()).Trim();
        return clean.Length == 0 ? null : clean[..Math.Min(clean.Length, MaxText)];
    }
}
