namespace CustomerPortal.Services.Recognition;

/// <summary>
/// Klant-specifieke velden voor de identiteitscheck, als parameter meegegeven aan de herkenning.
/// </summary>
public sealed record DocumentContext(
    string? CompanyName,
    string? LegalName,
    string? KvkNumber,
    string? VatNumber)
{
    /// <summary>Geen context.</summary>
    public static readonly DocumentContext None = new(null, null, null, null);
}
