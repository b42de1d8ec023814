/*
 * Turns a stream of document blocks (page breaks, paragraphs, tables, notes) into raw PDF text and
 * line operators on pages added to a PdfSharp document. Operators collect in a buffer and are
 * written to the current page as Latin-1 bytes whenever a new page starts and once more in Finish,
 * so Finish must be called after the last Add. A cursor moves down from the top margin, and Ensure
 * starts a new page when the next item would cross the bottom margin. Once MaxPages pages exist,
 * all later blocks are dropped and Finish prints a gray notice. Table column widths come from the
 * widest text in each column and are then trimmed to fit the page width.
 */
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using CustomerPortal.Services.Pdf;

namespace CustomerPortal.Services.Recognition;

/// <summary>Rendert de tekst-weergave van een document naar PDF-pagina's.</summary>
internal sealed class OfficePdf(PdfDocument document)
{
    /// <summary>
    /// Applied at the top, bottom, left and right, in points.
    /// </summary>
    public const double Margin = 40;
    public const double BodySize = 10;
    public const double CellSize = 9;
    /// <summary>
    /// Inner padding of a table cell on each side.
    /// </summary>
    public const double Pad = 3;
    /// <summary>
    /// Limits the column count: portrait text width 515.28 / 36 gives 14 columns, and landscape
    /// 761.89 / 36 gives 21.
    /// </summary>
    public const double MinColumn = 36;
    /// <summary>
    /// The widest cell line counts for at most this much before padding.
    /// </summary>
    public const double MaxNaturalColumn = 220;
    public const int MaxPages = 50;
    private const double PortraitWidth = 595.28;
    private const double PortraitHeight = 841.89;

    /// <summary>
    /// Operators for the current page that have not yet been written to it.
    /// </summary>
    private readonly StringBuilder _c = new();
    private PdfPage? _page;
    /// <summary>
    /// _y is the top of the free space, measured upward from the page bottom as PDF coordinates
    /// are.
    /// </summary>
    private double _y, _width = PortraitWidth, _height = PortraitHeight;
    private bool _landscape;
    private int _pages;
    /// <summary>
    /// Set once the page limit is hit, and never cleared.
    /// </summary>
    private bool _full;

    private double TextWidth => _width - Margin * 2;

    /// <summary>
    /// Liggend maken als de tabel te breed is voor A4 staand.
    /// </summary>
    public static bool NeedsLandscape(OfficeTable table) =>
        Natural(table).Sum() > 595.28 - Margin * 2;

    public void Add(OfficeBlock block)
    {
        if (_full)
        {
            return;
        }
        // Block types not listed here are silently ignored.
        switch (block)
        {
            case OfficeNewPage np:
                // Has to be set before NewPage, which reads it to choose the page size; it also
                // holds for all later pages.
                _landscape = np.Landscape;
                NewPage();
                return;
            case OfficeParagraph p:
                Paragraph(p);
                return;
            case OfficeTable t:
                Table(t);
                return;
            case OfficeNote n:
                Lines(n.Text, PdfFont.Regular, CellSize, gray: true, after: 6);
                return;
        }
    }

    /// <summary>
    /// Creates a page even when nothing was added, so the document is never left without pages.
    /// </summary>
    public void Finish()
    {
        if (_page is null)
        {
            NewPage();
        }
        if (_full)
        {
            // A baseline at 20 lies below the 40-point bottom margin, so the notice cannot overlap
            // body text.
            Text(Margin, 20, "… rest van het document niet getoond",
                PdfFont.Regular, CellSize, gray: true);
        }
        Flush();
    }

    private void Paragraph(OfficeParagraph p)
    {
        // An empty paragraph only leaves a 7-point gap.
        if (p.Text.Length == 0)
        {
            Ensure(BodySize);
            _y -= 7;
            return;
        }
        // Level 1 gives 14 pt and level 2 gives 12 pt; every other level uses the body size.
        var size = p.Level switch { 1 => 14, 2 => 12, _ => BodySize };
        // ruimte boven een kopje, behalve bovenaan de pagina
        if (p.Level > 0 && _page is not null && _y < _height - Margin - 1)
        {
            _y -= 6;
        }
        Lines(p.Text, p.Bold ? PdfFont.Bold : PdfFont.Regular, size, gray: false,
            after: p.Level > 0 ? 6 : 4);
    }

    private void Lines(string text, PdfFont font, double size, bool gray, double after)
    {
        // Line height is 1.3 times the font size, so 10 pt text takes 13 pt.
        var line = size * 1.3;
        foreach (var raw in text.Split('\n'))
        {
            var rows = PdfTextWriter.Wrap(PdfTextWriter.Clean(raw), font, size, TextWidth).ToList();
            // An empty segment still uses one line height, which keeps blank lines visible.
            if (rows.Count == 0)
            {
                Ensure(line);
                _y -= line;
                continue;
            }
            foreach (var row in rows)
            {
                // At the page limit the rest of the text is dropped, and so is the trailing gap.
                if (!Ensure(line))
                {
                    return;
                }
                Text(Margin, _y - size, row, font, size, gray);
                _y -= line;
            }
        }
        _y -= after;
    }

    /// <summary>
    /// Each column width is its longest cell line (capped at 220) plus 6 padding, with 24 as the
    /// minimum; a 100-point line gives 106. Missing cells count as empty.
    /// </summary>
    private static double[] Natural(OfficeTable table)
    {
        // The widest row sets the column count, and an empty table has none.
        var columns = table.Rows.Count == 0 ? 0 : table.Rows.Max(r => r.Count);
        var w = new double[columns];
        foreach (var row in table.Rows)
        {
            for (var c = 0; c < columns; c++)
            {
                // Split always returns at least one element, so Max never sees an empty sequence.
                var longest = (c < row.Count ? row[c].Text : "")
                    .Split('\n')
                    .Max(l => PdfTextWriter.Width(PdfTextWriter.Clean(l),
                        PdfFont.Regular, CellSize));
                w[c] = Math.Max(w[c], Math.Min(longest, MaxNaturalColumn) + Pad * 2);
            }
        }
        return w.Select(v => Math.Max(v, 24)).ToArray();
    }

    /// <summary>
    /// Breedtes naar de paginabreedte. Er blijven hoogstens zoveel kolommen over
    /// als er van MinColumn breed passen; is de som dan nog te groot, dan worden
    /// de breedste kolommen op één gezamenlijk niveau afgetopt tot het past.
    /// </summary>
    private (double[] Widths, int Omitted) Fit(double[] natural)
    {
        var available = TextWidth;
        var columns = Math.Min(natural.Length,
            Math.Max(1, (int)Math.Floor(available / MinColumn)));
        var widths = natural.Take(columns).ToArray();
        if (widths.Sum() > available)
        {
            // 40 halvings make low the highest cap that still fits. For example, 300, 300 and 50
            // against 515.28 settle at a cap of 232.64.
            var low = 0d;
            var high = widths.Max();
            for (var i = 0; i < 40; i++)
            {
                var level = (low + high) / 2;
                if (widths.Sum(w => Math.Min(w, level)) > available)
                {
                    high = level;
                }
                else
                {
                    low = level;
                }
            }
            widths = widths.Select(w => Math.Min(w, low)).ToArray();
        }
        // Columns past the limit are cut from the right and only counted here.
        return (widths, natural.Length - columns);
    }

    private void Table(OfficeTable table)
    {
        if (table.Rows.Count == 0)
        {
            return;
        }
        // Creates the first page so that _y is set before any row is measured against it.
        if (_page is null)
        {
            NewPage();
        }
        var (widths, omitted) = Fit(Natural(table));
        foreach (var row in table.Rows)
        {
            var wrapped = new List<string>[widths.Length];
            for (var c = 0; c < widths.Length; c++)
            {
                var text = c < row.Count ? row[c].Text : "";
                wrapped[c] = text.Split('\n')
                    .SelectMany(l => PdfTextWriter.Wrap(PdfTextWriter.Clean(l),
                        PdfFont.Regular, CellSize, widths[c] - Pad * 2))
                    .ToList();
            }
            // Counts the lines an empty page can hold. In portrait this is (841.89 − 80 − 6) /
            // 11.25, which is 67.
            var visible = (int)Math.Floor((_height - Margin * 2 - Pad * 2) / (CellSize * 1.25));
            // Clamping keeps an empty row one line high and lets a tall row fit on a fresh page,
            // because its extra lines are cut. Rows are never split across pages.
            var lines = Math.Clamp(wrapped.Select(w => w.Count).DefaultIfEmpty(0).Max(), 1, visible);
            // For example, 3 lines give 3 × 11.25 + 6 = 39.75 points.
            var height = lines * (CellSize * 1.25) + Pad * 2;
            // At the page limit the remaining rows and the omitted-columns note are dropped.
            if (!Ensure(height))
            {
                return;
            }
            var edge = Margin;
            for (var c = 0; c < widths.Length; c++)
            {
                // Strokes the cell border as a rectangle from its bottom-left corner, using a 0.5
                // line width and 0.75 gray.
                _c.Append(FormattableString.Invariant(
                    $"0.5 w 0.75 G {edge:0.##} {_y - height:0.##} {widths[c]:0.##} {height:0.##} re S\n"));
                var number = c < row.Count && row[c].Number;
                for (var l = 0; l < Math.Min(lines, wrapped[c].Count); l++)
                {
                    var line = wrapped[c][l];
                    // getallen rechts, zoals ze bedoeld zijn
                    var start = number
                        ? edge + widths[c] - Pad - PdfTextWriter.Width(line, PdfFont.Regular, CellSize)
                        : edge + Pad;
                    // Max stops a right-aligned line that is wider than its cell from starting
                    // left of the padding.
                    Text(Math.Max(edge + Pad, start), _y - Pad - CellSize - l * (CellSize * 1.25) + 1.5,
                        line, PdfFont.Regular, CellSize, gray: false);
                }
                edge += widths[c];
            }
            _y -= height;
        }
        _y -= 8;
        if (omitted > 0)
        {
            Lines($"… nog {omitted} {(omitted == 1 ? "kolom" : "kolommen")} niet getoond",
                PdfFont.Regular, CellSize, gray: true, after: 6);
        }
    }

    private void Text(double x, double baseline, string text, PdfFont font, double size, bool gray)
    {
        // F1 and F2 name Helvetica and Helvetica-Bold, which NewPage registers on each page.
        var name = font == PdfFont.Bold ? "F2" : "F1";
        _c.Append(FormattableString.Invariant(
            $"BT {(gray ? "0.45" : "0")} g /{name} {size:0.##} Tf {x:0.##} {baseline:0.##} Td ("));
        PdfTextWriter.AppendPdfString(_c, text);
        _c.Append(") Tj ET\n");
    }

    /// <summary>
    /// Returns false only when the page limit stops a new page; the height is not checked again on
    /// that new page.
    /// </summary>
    private bool Ensure(double height) => _page is not null && _y - height >= Margin || NewPage();

    private bool NewPage()
    {
        if (_pages >= MaxPages)
        {
            _full = true;
            return false;
        }
        // Buffered operators have to reach the page they were placed on before _page changes.
        Flush();
        _page = document.AddPage();
        (_width, _height) = _landscape ? (841.89, 595.28) : (595.28, 841.89);
        _page.MediaBox = new PdfRectangle(new XPoint(0, 0), new XPoint(_width, _height));
        var fonts = new PdfDictionary(document);
        fonts.Elements["/F1"] = StandardFont("/Helvetica");
        fonts.Elements["/F2"] = StandardFont("/Helvetica-Bold");
        _page.Resources.Elements["/Font"] = fonts;
        // Resets the cursor to the top margin of the new page.
        _y = _height - Margin;
        _pages++;
        return true;
    }

    private void Flush()
    {
        if (_page is not null && _c.Length > 0)
        {
            // Each flush adds a separate content stream to the page.
            _page.Contents.AppendContent().CreateStream(Encoding.Latin1.GetBytes(_c.ToString()));
            _c.Clear();
        }
    }

    /// <summary>
    /// Declares a standard Type1 font with WinAnsiEncoding, referenced by name without embedding
    /// any font data.
    /// </summary>
    private PdfDictionary StandardFont(string baseFont)
    {
        var font = new PdfDictionary(document);
        font.Elements.SetName("/Type", "/Font");
        font.Elements.SetName("/Subtype", "/Type1");
        font.Elements.SetName("/BaseFont", baseFont);
        font.Elements.SetName("/Encoding", "/WinAnsiEncoding");
        return font;
    }
}
