namespace CustomerPortal.Services.Tax;

/// <summary>
/// Uitkomst eigen woning — WozWaarde, Forfait, Rente, Leningkosten, Hillen en Saldo eigenwoningforfait.
/// </summary>
public sealed record HomeResult(
    decimal WozValue,
    decimal Forfait,
    decimal Interest,
    decimal FinancingCosts,
    decimal Hillen,
    decimal Balance);
