namespace CustomerPortal.Services.Tax;

/// <summary>
/// Onderdeel van een belastingschatting: box 1, heffingskortingen, box 3 en het saldo.
/// </summary>
public sealed record TaxEstimatePart(
    decimal Work,
    decimal OtherIncome,
    decimal Home,
    decimal Deductions,
    decimal Box1Income,
    decimal Box1Tax,
    decimal LabourIncome,
    decimal CollectiveIncome,
    decimal GeneralCredit,
    decimal LabourCredit,
    decimal Credits,
    decimal Box3Income,
    decimal Box3Tax,
    decimal IncomeTax,
    decimal WageTax,
    decimal? ProvisionalPaid)
{
    /// <summary>
    /// Som van algemene heffingskorting en arbeidskorting.
    /// </summary>
    public decimal CreditsAvailable => GeneralCredit + LabourCredit;

    /// <summary>
    /// Nog te betalen (positief) of terug te ontvangen (negatief).
    /// </summary>
    public decimal Balance => IncomeTax - WageTax - (ProvisionalPaid ?? 0);
}
