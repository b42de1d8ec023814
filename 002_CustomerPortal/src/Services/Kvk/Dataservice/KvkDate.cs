using System.Globalization;

namespace CustomerPortal.Services.Kvk.Dataservice;

/// <summary>
/// KvK date. The KvK uses <c>YYYYMMDD</c>, with <c>YYYY0000</c> or <c>YYYYMM00</c>
/// when the month or day is unknown. Raw holds the KvK text as it was read.
/// </summary>
public sealed record KvkDate(string Raw)
{
    /// <summary>The complete date when the month and day are known.</summary>
    public DateOnly? Date =>
        Raw.Length == 8
        && DateOnly.TryParseExact(Raw, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : null;

    /// <summary>False for empty, <c>00000000</c>, non-digits and a length other than eight.</summary>
    public bool Known => Raw.Length == 8 && Raw != "00000000" && Raw.All(char.IsAsciiDigit);

    /// <summary>The Dutch presentation of the KvK date: a known year is never turned
    /// into January 1; month <c>00</c> therefore only shows the year. Null when the date is
    /// unknown.</summary>
    public string? Display => !Known ? null
        : Date is { } date ? date.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)
        : Raw[4..6] == "00" ? Raw[..4]
        : Raw[4..6] + "-" + Raw[..4];

    /// <summary>Null when the value is empty or whitespace.</summary>
    public static KvkDate? From(string? raw) =>
        !string.IsNullOrWhiteSpace(raw) ? new(raw.Trim()) : null;
}

/// <summary>A KvK code with its description.</summary>
public sealed record KvkCode(string Code, string Text);

/// <summary>
/// One message from a KvK response.
/// </summary>
public sealed record KvkMelding(string Kind, string Code, string Text, string Reference);
