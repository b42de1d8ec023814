namespace CustomerPortal.Services.Branding;

/// <summary>
/// A predefined selection: a name and its scheme. Only these are curated - any
/// other palette is Custom.
/// </summary>
public sealed record BrandPalette(
    BrandStyle Style,
    string Primary, string HeaderBackground, string HeaderText, string PageBackground, string Accent,
    string? Success = null, string? Warning = null, string? Danger = null)
{
    /// <summary>True only when Success/Warning/Danger were deliberately designed.</summary>
    public bool Curated => Success is not null;
}
