namespace CustomerPortal.Services.Pdf;

/// <summary>
/// The built-in fonts a PDF has of its own — no files to ship, and every reader has them.
/// </summary>
public enum PdfFont
{
    /// <summary>
    /// Regular is the default font.
    /// </summary>
    Regular,
    Bold,
    /// <summary>Fixed-width.</summary>
    Mono,
}
