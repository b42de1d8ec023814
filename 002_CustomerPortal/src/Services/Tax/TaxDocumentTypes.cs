namespace CustomerPortal.Services.Tax;

/// <summary>The recognised document types (DocumentNumbering) that show the office holds a tax year.</summary>
public static class TaxDocumentTypes
{
    public const string Aangifte = "income-tax-return";
    public const string Loonheffing = "annual-statement";
    public const string Omzetbelasting = "vat-return";
    public const string Jaarrekening = "annual-accounts";
}
