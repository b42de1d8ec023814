namespace CustomerPortal.Services.Licensing;

/// <summary>
/// What the portal last read from the price file: the prices by the day they start, and how the
/// last attempts went.
/// </summary>
public sealed record PriceFileState(
    DateTimeOffset? LastAttemptUtc,
    DateTimeOffset? LastSuccessUtc,
    string? LastError,
    IReadOnlyList<PriceSheet> Prices)
{
    public static readonly PriceFileState None = new(null, null, null, []);

    [System.Text.Json.Serialization.JsonIgnore] public bool LastFailed => LastError is not null;

    /// <summary>The payment text of the newest price.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? Text => Prices.OrderByDescending(p => p.From ?? DateOnly.MinValue).FirstOrDefault()?.Text;

    /// <summary>The price in force in a month: the newest that starts no later than its last day.</summary>
    public PriceSheet? ForMonth(DateOnly month)
    {
        var end = new DateOnly(month.Year, month.Month, 1).AddMonths(1).AddDays(-1);
        return Prices.Where(p => p.From is null || p.From <= end)
            .OrderByDescending(p => p.From ?? DateOnly.MinValue).FirstOrDefault();
    }
}
