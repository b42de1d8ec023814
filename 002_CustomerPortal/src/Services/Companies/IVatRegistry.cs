namespace CustomerPortal.Services.Companies;

/// <summary>
/// Whether VAT is known, and whether it's registered — against the tax
/// administration rather than against what the company filled in itself.
/// </summary>
public interface IVatRegistry
{
    /// <summary>
    /// The answer comes from the tax administration, so it can differ from what the company
    /// entered.
    /// </summary>
    Task<VatCheck> CheckAsync(string vatNumber, CancellationToken ct);
}
