/*
 * Represents a calendar month, quarter or year as a value made of a kind, a year and a number. It
 * converts that value to a text key, to its first and last dates and to a label. Next and Previous
 * step through periods and roll over into the adjacent year. Containing and LastEnded find a
 * period from a date, and TryParse and Parse read keys back into periods. Fill puts period values
 * into placeholder text.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.Localization;
using System.Globalization;

namespace CustomerPortal.Services.DocumentRequests;

public readonly record struct RequestPeriod(RequestPeriodKind Kind, int Year, int Number)
{
    /// <summary>
    /// Keys are zero-padded so they read back through TryParse: month 3 gives "-03" after the
    /// four-digit year, quarter 2 gives "-Q2", and the Year kind ignores Number.
    /// </summary>
    public string Key => Kind switch
    {
        RequestPeriodKind.Month => $"{Year:D4}-{Number:D2}",
        RequestPeriodKind.Quarter => $"{Year:D4}-Q{Number}",
        _ => $"{Year:D4}",
    };

    /// <summary>
    /// Quarter N starts at month (N-1)*3+1, so quarter 3 gives month 7. An out-of-range Number
    /// makes the DateOnly constructor throw.
    /// </summary>
    public DateOnly Start => Kind switch
    {
        RequestPeriodKind.Month => new DateOnly(Year, Number, 1),
        RequestPeriodKind.Quarter => new DateOnly(Year, (Number - 1) * 3 + 1, 1),
        _ => new DateOnly(Year, 1, 1),
    };

    /// <summary>
    /// End is the day before the next period's start, so month lengths and leap-year February come
    /// out right.
    /// </summary>
    public DateOnly End => Kind switch
    {
        RequestPeriodKind.Month => Start.AddMonths(1).AddDays(-1),
        RequestPeriodKind.Quarter => Start.AddMonths(3).AddDays(-1),
        _ => new DateOnly(Year, 12, 31),
    };

    /// <summary>
    /// Year periods always carry Number 1, so stepping keeps that form.
    /// </summary>
    public RequestPeriod Next() => Kind switch
    {
        RequestPeriodKind.Month => Number == 12 ? new RequestPeriod(Kind, Year + 1, 1) : new RequestPeriod(Kind, Year, Number + 1),
        RequestPeriodKind.Quarter => Number == 4 ? new RequestPeriod(Kind, Year + 1, 1) : new RequestPeriod(Kind, Year, Number + 1),
        _ => new RequestPeriod(Kind, Year + 1, 1),
    };

    public RequestPeriod Previous() => Kind switch
    {
        RequestPeriodKind.Month => Number == 1 ? new RequestPeriod(Kind, Year - 1, 12) : new RequestPeriod(Kind, Year, Number - 1),
        RequestPeriodKind.Quarter => Number == 1 ? new RequestPeriod(Kind, Year - 1, 4) : new RequestPeriod(Kind, Year, Number - 1),
        _ => new RequestPeriod(Kind, Year - 1, 1),
    };

    public string Label(string language) => Label(Languages.Culture(language));

    /// <summary>
    /// Only the month label uses the culture, through its full month name. Quarter and year labels
    /// are the same in every language.
    /// </summary>
    public string Label(CultureInfo culture) => Kind switch
    {
        RequestPeriodKind.Month => Start.ToString("MMMM yyyy", culture),
        RequestPeriodKind.Quarter => $"Q{Number} {Year}",
        _ => Year.ToString(CultureInfo.InvariantCulture),
    };

    public override string ToString() => Key;

    /// <summary>
    /// Any kind other than Month or Quarter becomes Year. For quarters, month 8 gives (8-1)/3+1 =
    /// 3.
    /// </summary>
    public static RequestPeriod Containing(RequestPeriodKind kind, DateOnly date) => kind switch
    {
        RequestPeriodKind.Month => new RequestPeriod(kind, date.Year, date.Month),
        RequestPeriodKind.Quarter => new RequestPeriod(kind, date.Year, (date.Month - 1) / 3 + 1),
        _ => new RequestPeriod(RequestPeriodKind.Year, date.Year, 1),
    };

    /// <summary>
    /// A date in quarter 1 gives quarter 4 of the previous year.
    /// </summary>
    public static RequestPeriod LastEnded(RequestPeriodKind kind, DateOnly date) => Containing(kind, date).Previous();

    /// <summary>
    /// Every frequency other than Monthly and Quarterly maps to the Year kind.
    /// </summary>
    public static RequestPeriodKind KindOf(ScheduleFrequency frequency) => frequency switch
    {
        ScheduleFrequency.Monthly => RequestPeriodKind.Month,
        ScheduleFrequency.Quarterly => RequestPeriodKind.Quarter,
        _ => RequestPeriodKind.Year,
    };

    public static bool TryParse(string key, out RequestPeriod period)
    {
        // The out value must be assigned before any false return.
        period = default;
        // NumberStyles.None rejects signs and spaces in the four-digit year, and years outside
        // 1900 to 2999 are refused.
        if (string.IsNullOrWhiteSpace(key) || key.Length < 4
            || !int.TryParse(key.AsSpan(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out var year)
            || year < 1900 || year > 2999)
        {
            return false;
        }

        if (key.Length == 4)
        {
            period = new RequestPeriod(RequestPeriodKind.Year, year, 1);
            return true;
        }

        // Only quarters 1 to 4 are accepted, and the digit is converted by subtracting the
        // character '0'.
        if (key.Length == 7 && key[4] == '-' && key[5] == 'Q' && key[6] is >= '1' and <= '4')
        {
            period = new RequestPeriod(RequestPeriodKind.Quarter, year, key[6] - '0');
            return true;
        }

        // The month needs two digits from 01 to 12. A "Q5" key fails this parse too and ends in
        // false.
        if (key.Length == 7 && key[4] == '-'
            && int.TryParse(key.AsSpan(5, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var month)
            && month >= 1 && month <= 12)
        {
            period = new RequestPeriod(RequestPeriodKind.Month, year, month);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Parse is the throwing counterpart of TryParse and gives a FormatException for any rejected
    /// key.
    /// </summary>
    public static RequestPeriod Parse(string key)
    {
        if (!TryParse(key, out var period))
        {
            throw new FormatException("Not a request period: " + key);
        }
        return period;
    }

    /// <summary>
    /// Placeholders are matched case-insensitively. With no period, {period}, {quarter} and {month}
    /// become empty, and {year} falls back to today's year.
    /// </summary>
    public static string Fill(string text, RequestPeriod? period, string language, DateOnly today)
    {
        // Text without braces is returned as it is, without a culture lookup.
        if (!text.Contains('{')) return text;

        var culture = Languages.Culture(language);
        var filled = text
            .Replace("{period}", period?.Label(culture) ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace("{year}", (period?.Year ?? today.Year).ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{quarter}", period is { Kind: RequestPeriodKind.Quarter } quarter ? $"Q{quarter.Number}" : "", StringComparison.OrdinalIgnoreCase)
            .Replace("{month}", period is { Kind: RequestPeriodKind.Month } month ? month.Start.ToString("MMMM", culture) : "", StringComparison.OrdinalIgnoreCase);

        // Empty placeholders can leave gaps, so runs of spaces collapse to one, a space before a
        // comma is removed, and "( )" is dropped. For example, "({quarter} {month})" with no
        // period first becomes "( )" and then disappears.
        return string.Join(' ', filled.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Replace(" ,", ",")
            .Replace("( )", "")
            .Trim();
    }
}
