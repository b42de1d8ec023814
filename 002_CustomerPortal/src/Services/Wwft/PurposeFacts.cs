namespace CustomerPortal.Services.Wwft;

using CustomerPortal.Data;

/// <summary>
/// Normalized snapshot of every purpose-relevant client field.
/// </summary>
/// <param name="Name">The client's entity name.</param>
/// <param name="Form">The classified legal form.</param>
/// <param name="Zzp">TRUE when the client is a sole trader.</param>
/// <param name="Country">The country for the geographic risk line.</param>
/// <param name="Activity">A short name for the declared activity.</param>
/// <param name="AnnualAccounts">Annual accounts file.</param>
/// <param name="CorporateTax">Corporate income tax file.</param>
/// <param name="IncomeTax">Personal income tax file.</param>
/// <param name="Vat">VAT file.</param>
/// <param name="VatFrequency">The declared VAT cadence; null when unstated.</param>
/// <param name="Payroll">Payroll file.</param>
/// <param name="Rental">Rental income file.</param>
public record PurposeFacts(string Name, LegalForm Form, bool Zzp, string Country, string Activity, bool AnnualAccounts, bool CorporateTax, bool IncomeTax, bool Vat, ScheduleFrequency? VatFrequency, bool Payroll, bool Rental);
