using PdfSharp.Fonts;

namespace CustomerPortal.Services.Pdf;

/// <summary>
/// Where PDFsharp finds a font to measure text with off Windows: Liberation Sans, which has the
/// widths of Arial and Helvetica (Debian's fonts-liberation), else DejaVu Sans.
/// </summary>
public sealed class PdfFontResolver : IFontResolver
{
    private static readonly string[] Folders =
        ["/usr/share/fonts/truetype/liberation", "/usr/share/fonts/truetype/liberation2", "/usr/share/fonts/truetype/dejavu"];

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic) =>
        new(bold ? "bold" : "regular");

    public byte[]? GetFont(string faceName)
    {
        var bold = faceName == "bold";
        var names = bold
            ? new[] { "LiberationSans-Bold.ttf", "DejaVuSans-Bold.ttf" }
            : new[] { "LiberationSans-Regular.ttf", "DejaVuSans.ttf" };
        foreach (var name in names)
            foreach (var folder in Folders)
                if (File.Exists(Path.Combine(folder, name)))
                    return File.ReadAllBytes(Path.Combine(folder, name));
        return null;
    }
}
