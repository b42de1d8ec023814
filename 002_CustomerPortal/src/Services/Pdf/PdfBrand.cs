using PdfSharp.Drawing;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;

namespace CustomerPortal.Services.Pdf;

/// <summary>
/// The corporate identity applied to the PDFs the portal produces.
/// </summary>
public sealed record PdfBrand(string FirmName, IReadOnlyList<string> FirmLines, string PrimaryColor, bool Serif, byte[]? Logo);

/// <summary>
/// A caption and its value in a PDF summary, optionally with a badge color.
/// </summary>
public sealed record PdfSummaryItem(string Caption, string Value, string? BadgeColor = null);
