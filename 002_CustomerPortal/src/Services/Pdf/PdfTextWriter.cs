using System.Globalization;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace CustomerPortal.Services.Pdf;

/// <summary>
/// Writes plain flowing text onto A4 pages added to a document, in the built-in fonts, and holds
/// the text helpers the portal's PDFs share: cleaning text to what those fonts can print,
/// measuring it and wrapping it to a width.
/// </summary>
public sealed class PdfTextWriter
{
    private const string Ink = "0.13 0.15 0.18";
    private const string Muted = "0.42 0.45 0.5";
    private const string LineGray = "0.82 0.84 0.87";
    private const double Leading = 1.3;

    private readonly PdfDocument _document;
    private readonly List<(PdfPage Page, StringBuilder Content)> _pages = [];
    private double _y;

    static PdfTextWriter()
    {
        // Off Windows no font is found on its own; measuring needs one.
        if (!OperatingSystem.IsWindows() && GlobalFontSettings.FontResolver is null)
            GlobalFontSettings.FontResolver = new PdfFontResolver();
    }

    public PdfTextWriter(PdfDocument document)
    {
        _document = document;
        NewPage();
    }

    /// <summary>One paragraph in the given font, wrapped to the page, then a gap.</summary>
    public void Line(string text, PdfFont font, double size, double gapAfter = 0)
    {
        foreach (var line in Wrap(Clean(text), font, size, PdfLayout.Width))
            Write(line, font, size, Ink);
        _y -= gapAfter;
    }

    /// <summary>A small caption above a value.</summary>
    public void Label(string text)
    {
        foreach (var line in Wrap(Clean(text), PdfFont.Bold, 8.5, PdfLayout.Width))
            Write(line, PdfFont.Bold, 8.5, Muted);
    }

    /// <summary>A value paragraph, in the fixed-width font when <paramref name="mono"/>.</summary>
    public void Value(string text, bool mono = false, double size = 10)
    {
        var font = mono ? PdfFont.Mono : PdfFont.Regular;
        foreach (var line in Wrap(Clean(text), font, size, PdfLayout.Width))
            Write(line, font, size, Ink);
        _y -= 3;
    }

    /// <summary>A thin rule across the page.</summary>
    public void Rule()
    {
        NeedRoom(8);
        _y -= 3;
        _pages[^1].Content.Append(string.Create(CultureInfo.InvariantCulture,
            $"0.6 w {LineGray} RG {PdfLayout.Left:0.##} {_y:0.##} m {PdfLayout.Right:0.##} {_y:0.##} l S\n"));
        _y -= 8;
    }

    public void Gap(double points) => _y -= points;

    /// <summary>Starts a new page unless <paramref name="lines"/> lines of body text still fit.</summary>
    public void KeepTogether(int lines) => NeedRoom(lines * 10 * Leading);

    /// <summary>Writes the text of every page into the document.</summary>
    public void Finish()
    {
        foreach (var (page, content) in _pages)
            page.Contents.AppendContent().CreateStream(Encoding.Latin1.GetBytes(content.ToString()));
        _pages.Clear();
    }

    private void Write(string line, PdfFont font, double size, string color)
    {
        NeedRoom(size * Leading);
        _y -= size;
        var c = _pages[^1].Content;
        c.Append(string.Create(CultureInfo.InvariantCulture,
            $"BT {color} rg /{FontName(font)} {size:0.##} Tf {PdfLayout.Left:0.##} {_y:0.##} Td ("));
        AppendPdfString(c, line);
        c.Append(") Tj ET\n");
        _y -= size * (Leading - 1);
    }

    private void NeedRoom(double height)
    {
        if (_y - height < PdfLayout.Bottom) NewPage();
    }

    private void NewPage()
    {
        var page = _document.AddPage();
        page.Width = XUnit.FromPoint(PdfLayout.PageWidth);
        page.Height = XUnit.FromPoint(PdfLayout.PageHeight);
        var fonts = new PdfDictionary(_document);
        fonts.Elements["/F1"] = StandardFont("/Helvetica");
        fonts.Elements["/F2"] = StandardFont("/Helvetica-Bold");
        fonts.Elements["/F3"] = StandardFont("/Courier");
        page.Resources.Elements["/Font"] = fonts;
        _pages.Add((page, new StringBuilder()));
        _y = PdfLayout.PageHeight - PdfLayout.Top;
    }

    private PdfDictionary StandardFont(string baseFont)
    {
        var font = new PdfDictionary(_document);
        font.Elements.SetName("/Type", "/Font");
        font.Elements.SetName("/Subtype", "/Type1");
        font.Elements.SetName("/BaseFont", baseFont);
        font.Elements.SetName("/Encoding", "/WinAnsiEncoding");
        return font;
    }

    private static string FontName(PdfFont font) => font == PdfFont.Bold ? "F2" : font == PdfFont.Mono ? "F3" : "F1";

    /// <summary>
    /// Text the built-in fonts can print: typographic quotes and dashes become their plain forms,
    /// tabs and line ends other than "\n" become spaces or "\n", other control characters and
    /// what Latin-1 has no place for become "?".
    /// </summary>
    public static string Clean(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var b = new StringBuilder(text.Length);
        foreach (var ch in text.ReplaceLineEndings("\n"))
        {
            b.Append(ch switch
            {
                '\n' => '\n',
                '\t' or '\u00A0' or '\u2007' or '\u202F' => ' ',
                '\u2018' or '\u2019' or '\u201A' or '\u2032' => '\'',
                '\u201C' or '\u201D' or '\u201E' => '"',
                '\u2010' or '\u2011' or '\u2012' or '\u2013' or '\u2014' or '\u2212' => '-',
                '\u2022' => '\u00B7',
                '\u2026' => '.',
                _ when char.IsControl(ch) || ch is >= '\u0080' and <= '\u009F' || ch > '\u00FF' => '?',
                _ => ch,
            });
        }
        return b.ToString();
    }

    /// <summary>Appends text inside a PDF string's parentheses, with \, ( and ) escaped.</summary>
    public static void AppendPdfString(StringBuilder target, string text)
    {
        foreach (var ch in text)
        {
            if (ch is '\\' or '(' or ')') target.Append('\\');
            target.Append(ch == '\n' ? ' ' : ch);
        }
    }

    private static readonly XGraphics Measure =
        XGraphics.CreateMeasureContext(new XSize(PdfLayout.PageWidth, PdfLayout.PageHeight), XGraphicsUnit.Point, XPageDirection.Downwards);
    private static readonly Dictionary<(PdfFont, double), XFont> Fonts = [];

    /// <summary>The width of one line of text in points.</summary>
    public static double Width(string text, PdfFont font, double size)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        // Courier is fixed-width: every character is 0.6 of the size.
        if (font == PdfFont.Mono) return text.Length * 0.6 * size;
        lock (Fonts)
        {
            if (!Fonts.TryGetValue((font, size), out var xfont))
                Fonts[(font, size)] = xfont = new XFont("Arial", size,
                    font == PdfFont.Bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
            return Measure.MeasureString(text, xfont).Width;
        }
    }

    /// <summary>
    /// The text in lines no wider than <paramref name="width"/>: each "\n" starts a new line,
    /// lines break between words, and a word longer than the width is cut.
    /// </summary>
    public static IEnumerable<string> Wrap(string text, PdfFont font, double size, double width)
    {
        foreach (var paragraph in (text ?? "").Split('\n'))
        {
            var line = "";
            foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = line.Length == 0 ? word : line + " " + word;
                if (Width(candidate, font, size) <= width)
                {
                    line = candidate;
                    continue;
                }
                if (line.Length > 0) yield return line;
                line = word;
                while (line.Length > 1 && Width(line, font, size) > width)
                {
                    var cut = line.Length - 1;
                    while (cut > 1 && Width(line[..cut], font, size) > width) cut--;
                    yield return line[..cut];
                    line = line[cut..];
                }
            }
            yield return line;
        }
    }
}
