namespace CustomerPortal.Services.Tax;

/// <summary>
/// The profit from a business, and where it came from.
/// </summary>
/// <param name="Amount">Euros.</param>
/// <param name="Source">
/// One of <see cref="ResultSources"/>. It travels as a string: the page posts it.
/// </param>
public sealed record BusinessResult(
    Guid EntryId,
    decimal Amount,
    string Source,
    string? Note,
    DateTimeOffset At,
    string By);
