namespace CustomerPortal.Services.Recognition;

/// <summary>
/// One row of the accounts spreadsheet for one bank account: its interest and its dividend.
/// </summary>
public sealed record AccountDetail(
    string? Iban,
    string? Kind,
    decimal? Interest,
    decimal? Dividend,
    decimal? DividendTax);
