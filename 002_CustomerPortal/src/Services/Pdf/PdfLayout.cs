using System.Globalization;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace CustomerPortal.Services.Pdf;

/// <summary>
/// Page layout over primitive drawing operations, in 1/72 inch with the origin at the page's
/// bottom left corner.
/// </summary>
public sealed class PdfLayout
{
    // A4 portrait. The reports that carry drawings turn <see cref="DrawingPage"/> for a landscape
    // page, which carries the same header and footer across its own width.
    public const double PageWidth = 595.28;     // points
    public const double PageHeight = 841.89;
    public const double Side = 50;       // margin either side
    public const double Top = 44;       // top margin
    public const double Bottom = 64;       // above footer

    public const double Left = Side;
    public const double Right = PageWidth - Side;
    public const double Width = Right - Left;

    private const double CellPad = 4;
    private const double TableSize = 9;
    private const string Ink = "0.13 0.15 0.18";
    private const string Muted = "0.42 0.45 0.5";
    private const string ZebraFill = "0.957 0.965 0.973";
    private const string LineGray = "0.82 0.84 0.87";

    public string RunningTitle { get; }
    public string Confidential { get; }
    public string FooterNote { get; }
    public Func<int, int, string> PageOf { get; }   // (page, total)
    public bool HasLogo => _logo != null;
    PdfFont Regular => PdfFont.Regular;

    private readonly PdfDocument _document;
    private readonly PdfBrand _brand;
    private readonly XImage? _logo;
    private readonly string _primary;     // colour operands, strings of PDF user space
    private readonly string _onPrimary;
    private readonly string _tint;     // a pale version of the primary, for banners
    private double _y;
    private string? _pendingHeading;
    private const double HeadingHeight = 30;

    /// <summary>The ink and muted colours in hex form, for a drawing's strokes and fills.</summary>
    public const string InkHex = "#21262e";
    public const string MutedHex = "#6b737f";

    private readonly List<(PdfPage Page, StringBuilder Content, List<(double X, double Y, double W, double H)> Images)> _pages =
        new List<(PdfPage, StringBuilder, List<(double, double, double, double)>)>();
    private readonly HashSet<PdfPage> _landscape = new HashSet<PdfPage>();
    private StringBuilder _c = new StringBuilder();

    public PdfLayout(PdfDocument document, PdfBrand brand, string runningTitle, string confidential, string footerNote,
        Func<int, int, string> pageOf)
    {
        _document = document;
        _brand = brand;
        RunningTitle = runningTitle;
        Confidential = confidential;
        FooterNote = footerNote;
        PageOf = pageOf;
        var (red, green, blue) = Rgb(brand.PrimaryColor);
        _primary = Color(red, green, blue);
        // Dark text on a light fill, white on a dark one; tint the banner toward the colour.
        _onPrimary = 0.2126 * red + 0.7152 * green + 0.0722 * blue > 0.6 ? Ink : "1 1 1";
        // Each channel is mixed 88% toward white, so a pure black primary still gives a tint of
        // 0.88 grey.
        _tint = Color(0.88 + 0.12 * red, 0.88 + 0.12 * green, 0.88 + 0.12 * blue);
        _logo = LoadLogo(brand.Logo);
    }

    /// <summary>
    /// The front page: the firm's mark or name down the left and its printed details down the
    /// right, then a rule in the brand colour, the report's title, and the tiles of facts about it.
    /// </summary>
    public void Cover(string title, string subject, IReadOnlyList<(string Caption, string Value)> facts)
    {
        NewPage(first: true);
        var top = PageHeight - Top;

        // The band's height is the taller of what it carries, so a long firm name above a small
        // mark does not leave the rule underneath it cramping the report's title.
        var band = top;
        double firm;
        if (_logo != null) {
            var (w, h) = Fit(_logo, 170, 56);
            Image(Left, top - h, w, h);
            band = top - h;
        } else {
            TextAt(Left, top - 16, _brand.FirmName, PdfFont.Bold, 16, _primary);
            band = top - 22;
        }

        // The firm's details down the right, right aligned like a letterhead.
        firm = top - 9;
        TextRight(Right, firm, _brand.FirmName, PdfFont.Bold, 10, Ink);
        foreach (var line in _brand.FirmLines) {
            firm -= 11.5;
            TextRight(Right, firm, line, Regular, 8.5, Muted);
        }

        // The rule goes 14 points below whichever ends lower, the left mark or the right-hand
        // details block.
        _y = Math.Min(band, firm - 4) - 14;
        Fill(Left, _y, Width, 3, _primary);
        _y -= HeadingHeight;

        var titleLines = PdfTextWriter.Wrap(PdfTextWriter.Clean(title), PdfFont.Bold, 22, Width);
        foreach (var line in titleLines) {
            TextAt(Left, _y, line, PdfFont.Bold, 22, _primary);
            _y -= 26;
        }
        foreach (var line in PdfTextWriter.Wrap(PdfTextWriter.Clean(subject), PdfFont.Bold, 14, Width)) {
            _y -= 2;
            TextAt(Left, _y, line, PdfFont.Bold, 14, Ink);
            _y -= 16;
        }

        if (facts.Count > 0) {
            _y -= 6;
            // Facts share the width equally, e.g. four facts over 495.28 points get about 123.8
            // each, and values wrap 8 points short of that to keep a gap.
            var columnWidth = Width / facts.Count;
            var bottom = _y;
            for (var i = 0; i < facts.Count; i++) {
                var x = Left + i * columnWidth;
                TextAt(x, _y, facts[i].Caption.ToUpper(CultureInfo.CurrentCulture), PdfFont.Bold, 7, Muted);
                var line = _y - 12;
                foreach (var value in PdfTextWriter.Wrap(PdfTextWriter.Clean(facts[i].Value), Regular, 10, columnWidth - 8)) {
                    TextAt(x, line, value, Regular, 10, Ink);
                    line -= 12.5;
                }
                bottom = Math.Min(bottom, line);
            }
            // The next block starts below the tallest fact column, not the last one drawn.
            _y = bottom - 8;
        }
    }

    /// <summary>A shaded band of figures, one per column, under a small caption.</summary>
    public void Summary(string caption, IReadOnlyList<PdfSummaryItem> items)
    {
        // Math.Max keeps an empty list from dividing by zero; the band is then drawn with only its
        // caption.
        var col = Width / Math.Max(1, items.Count);
        // What each value needs: usually a line of its own, but a badge is one whatever its text.
        var wrapped = items.Select(i => PdfTextWriter.Wrap(PdfTextWriter.Clean(i.Value),
            i.BadgeColor != null ? PdfFont.Bold : PdfFont.Bold, 10.5, col - 20).ToList()).ToList();
        var lines = Math.Max(1, wrapped.Select(l => l.Count).DefaultIfEmpty(1).Max());
        // The band holds a 16-point caption row, 20 for item captions, 13 per value line and 12 of
        // padding; two value lines give 74.
        var height = 16 + 20 + lines * 13 + 12;
        Begin(height + 10);
        var top = _y;
        Fill(Left, top - height, Width, height, _tint);
        Fill(Left, top - height, 3, height, _primary);
        TextAt(Left + 12, top - 15, caption, PdfFont.Bold, 9, _primary);
        for (var i = 0; i < items.Count; i++) {
            var x = Left + 12 + i * col;
            TextAt(x, top - 33, items[i].Caption.ToUpper(CultureInfo.CurrentCulture), PdfFont.Bold, 7, Muted);
            var line = top - 48;
            var badge = items[i].BadgeColor;
            if (badge != null) {
                // The badge's colour behind the word, the word dark or white to suit it.
                var (r, g, b) = Rgb(badge);
                var text = wrapped[i].FirstOrDefault() ?? "";
                var textWidth = PdfTextWriter.Width(text, PdfFont.Bold, 10);
                var badgeWidth = textWidth + 16;
                // A badge shows only the first wrapped line, on a fill 16 points wider than the
                // text so 8 points show on each side.
                Fill(x, line - 4.5, badgeWidth, 16, Color(r, g, b));
                TextAt(x + 8, line, text, PdfFont.Bold, 10,
                    0.2126 * r + 0.7152 * g + 0.0722 * b > 0.6 ? Ink : "1 1 1");
            } else {
                foreach (var value in wrapped[i]) {
                    TextAt(x, line, value, PdfFont.Bold, 10.5, Ink);
                    line -= 13;
                }
            }
        }
        _y = top - height - 14;
    }

    public void Heading(string text)
    {
        // A heading already waiting is set down first, so two headings in a row both appear, in
        // order.
        FlushHeading();
        _pendingHeading = text;
    }

    /// <summary>
    /// Makes room for the block that follows, and sets down any heading waiting for it — its
    /// title, the bar beside it and the grey rule under it — on the same page as that block.
    /// </summary>
    private void Begin(double firstBlock)
    {
        if (_pendingHeading == null) {
            Ensure(firstBlock);
            return;
        }
        // The heading's 30 points are reserved together with the first block, so a heading is
        // never left alone at the foot of a page.
        Ensure(HeadingHeight + firstBlock);
        var text = _pendingHeading;
        _pendingHeading = null;
        _y -= 8;
        Fill(Left, _y - 13, 3, 14, _primary);
        TextAt(Left + 9, _y - 11, text, PdfFont.Bold, 12, _primary);
        _y -= 18;
        Stroke(Left, _y, Right, _y, LineGray, 0.6);
        _y -= 4;                        // space between the rule and the first line of body text
    }

    private void FlushHeading()
    {
        if (_pendingHeading != null)
            Begin(0);
    }

    public void Paragraph(string text, double size = 9.5, bool muted = false, bool bold = false)
    {
        var font = bold ? PdfFont.Bold : Regular;
        var paragraphs = text.Split('\n', StringSplitOptions.TrimEntries);
        var first = true;
        foreach (var paragraph in paragraphs) {
            foreach (var line in PdfTextWriter.Wrap(PdfTextWriter.Clean(paragraph), font, size, Width)) {
                if (first) {
                    // Two lines at 1.4 times the size, e.g. 9.5 * 1.4 * 2 = 26.6 points, are
                    // reserved with a pending heading so it does not end a page.
                    Begin(size * 1.4 * 2);      // the first two lines travel with the rule
                    first = false;
                } else {
                    Ensure(size * 1.4);
                }
                _y -= size;
                TextAt(Left, _y, line, font, size, muted ? Muted : Ink);
                _y -= size * 0.4;
            }
            _y -= 3;           // a gap between paragraphs
        }
        // When no paragraph produced a line, Begin still runs so a waiting heading is drawn rather
        // than carried onto the next block.
        if (first)                         // every paragraph was blank — the heading is still set down
            Begin(0);
        _y -= 3;
    }

    public void KeyValues(IEnumerable<(string Key, string Value)> rows)
        => Table(null, new[] { 0.36, 0.64 }, rows.Select(r => new[] { r.Key, r.Value }), boldFirstColumn: true);

    public void Table(string[]? headers, double[] widths, IEnumerable<string[]> rows, bool boldFirstColumn = false)
    {
        var columns = widths.Select(w => w * Width).ToArray();
        var all = rows.ToList();
        var headerHeight = headers == null ? 0 : Height(headers, PdfFont.Bold);
        // Room for the header and the first row is reserved together, so the header never sits
        // alone at the bottom of a page.
        Begin(headerHeight + (all.Count > 0 ? Height(all[0], Regular) : 0));   // the header travels with the first row
        if (headers != null)
            DrawRow(headers, columns, headerHeight, header: true, zebra: false);
        for (var i = 0; i < all.Count; i++) {
            var height = Height(all[i], Regular);
            // Each row is checked on its own; a row that would cross the bottom margin closes the
            // page with a rule and repeats the header on the next.
            if (_y - height < Bottom) {
                Stroke(Left, _y, Right, _y, LineGray, 0.6);
                NewPage(first: false);
                if (headers != null)
                    DrawRow(headers, columns, headerHeight, header: true, zebra: false);
            }
            // Zebra shading follows the row's index in the table, so odd rows are shaded whichever
            // page they fall on.
            DrawRow(all[i], columns, height, header: false, zebra: i % 2 == 1, boldFirstColumn: boldFirstColumn);
        }
        Stroke(Left, _y, Right, _y, LineGray, 0.6);
        _y -= 12;

        double Height(string[] cells, PdfFont font)
            => cells.Select((c, i) => Lines(c, boldFirstColumn && i == 0 ? PdfFont.Bold : font, columns[i]).Count)
                    .DefaultIfEmpty(1).Max() * 12 + 8;
    }

    private void DrawRow(string[] cells, double[] columns, double height, bool header, bool zebra, bool boldFirstColumn = false)
    {
        if (header)
            Fill(Left, _y - height, Width, height, _primary);
        else if (zebra)
            Fill(Left, _y - height, Width, height, ZebraFill);
        var x = Left;
        for (var i = 0; i < columns.Length; i++) {
            var font = header || (boldFirstColumn && i == 0) ? PdfFont.Bold : Regular;
            // The first baseline sits 12 points below the row's top: 4 of padding and 9 of type
            // size, less 1.
            var textY = _y - 4 - 9 + 1;
            // A row with fewer cells than columns leaves the extra columns blank.
            foreach (var line in Lines(i < cells.Length ? cells[i] : "", font, columns[i])) {
                TextAt(x + CellPad, textY, line, font, TableSize, header ? _onPrimary : Ink);
                textY -= 12;
            }
            x += columns[i];
        }
        _y -= height;
    }

    private static List<string> Lines(string text, PdfFont font, double width)
    {
        var paragraphs = (text ?? "").Split('\n', StringSplitOptions.TrimEntries);
        var lines = paragraphs.SelectMany(p => PdfTextWriter.Wrap(PdfTextWriter.Clean(p), font, TableSize, width - CellPad * 2)).ToList();
        // An empty cell still counts as one line, so every row is at least 20 points high.
        return lines.Count > 0 ? lines : new List<string> { "" };
    }

    public void Space(double points)
    {
        _y -= points;
    }

    // -- Vector drawing -----------------------------------------------------------------
    //
    // Shapes go straight onto the page, in absolute coordinates with the origin at the bottom
    // left. <see cref="Ensure"/> never runs here, so a shape never moves to a new page.

    /// <summary>The brand's primary colour in hex, for a drawing.</summary>
    public string PrimaryHex => _brand.PrimaryColor;

    /// <summary>
    /// Opens a page for a drawing, landscape if asked, and returns the area below its header
    /// and above its footer.
    /// </summary>
    public PdfArea DrawingPage(bool landscape)
    {
        FlushHeading();
        // A drawing page is the first page only when nothing has been laid out yet; otherwise it
        // gets the running header like any later page.
        NewPage(first: _pages.Count == 0, landscape: landscape);
        var page = _pages[_pages.Count - 1].Page;

        // The area's third value is the page's right edge rather than a width: for landscape it is
        // 841.89 - 50 = 791.89, for portrait 545.28.
        return new PdfArea(Left, Bottom, Size(page).Width, _y);
    }

    /// <summary>How many points a line of text measures, in the bold or regular face.</summary>
    public static double TextWidth(string text, bool bold, double size)
        => PdfTextWriter.Width(PdfTextWriter.Clean(text), bold ? PdfFont.Bold : PdfFont.Regular, size);

    /// <summary>Wraps text to a width the way the page wraps its own, for a drawing that sets its
    /// own words against a frame.</summary>
    public static List<string> WrapText(string text, bool bold, double size, double width)
        => PdfTextWriter.Wrap(PdfTextWriter.Clean(text), bold ? PdfFont.Bold : PdfFont.Regular, size, width).ToList();

    /// <summary>A line of text starting at a point, in the bold or regular face, at size points.
    /// <paramref name="color"/> is a hex colour; the report's own ink when it is not given.</summary>
    public void DrawText(double x, double y, string text, bool bold, double size, string? color = null)
        => TextAt(x, y, text, bold ? PdfFont.Bold : Regular, size, color == null ? Ink : Hex(color));

    /// <summary>
    /// Strokes and fills a rectangle with all four corners rounded to <paramref name="radius"/>,
    /// bounded to half its smaller side. Either colour may be left out, but not both.
    /// </summary>
    public void DrawRect(double x, double y, double w, double h, double radius, string? fill, string? stroke = null, double lineWidth = 0.8)
    {
        if (fill == null && stroke == null)
            return;
        // The radius is clamped to between zero and half the shorter side, so opposite corners
        // never overlap; a 20 by 10 rectangle allows at most 5.
        var r = Math.Max(0, Math.Min(radius, Math.Min(w, h) / 2));
        // Each rounded corner is one cubic segment, its controls this far along the tangent so
        // the arc through them is close to a quarter of a circle.
        const double arc = 0.5523;
        var k = arc * r;
        var right = x + w;
        var top = y + h;

        // The q and Q pair keeps this shape's colour and line width from leaking into later
        // operators on the page.
        _c.Append("q ");
        if (fill != null)
            _c.Append(Hex(fill)).Append(" rg ");
        if (stroke != null)
            _c.Append(string.Create(CultureInfo.InvariantCulture, $"{Hex(stroke)} RG {lineWidth:0.##} w "));
        // Start at the bottom edge's left end and run anticlockwise.
        _c.Append(string.Create(CultureInfo.InvariantCulture, $"{x + r:0.##} {y:0.##} m {right - r:0.##} {y:0.##} l "));
        _c.Append(string.Create(CultureInfo.InvariantCulture, $"{right - r + k:0.##} {y:0.##} {right:0.##} {y + r - k:0.##} {right:0.##} {y + r:0.##} c {right:0.##} {top - r:0.##} l "));
        _c.Append(string.Create(CultureInfo.InvariantCulture, $"{right:0.##} {top - r + k:0.##} {right - r + k:0.##} {top:0.##} {right - r:0.##} {top:0.##} c {x + r:0.##} {top:0.##} l "));
        _c.Append(string.Create(CultureInfo.InvariantCulture, $"{x + r - k:0.##} {top:0.##} {x:0.##} {top - r + k:0.##} {x:0.##} {top - r:0.##} c {x:0.##} {y + r:0.##} l "));
        _c.Append(string.Create(CultureInfo.InvariantCulture, $"{x:0.##} {y + r - k:0.##} {x + r - k:0.##} {y:0.##} {x + r:0.##} {y:0.##} c h "));
        // B fills and strokes together, f only fills, S only strokes.
        _c.Append(fill != null && stroke != null ? "B" : fill != null ? "f" : "S").Append(" Q\n");
    }

    /// <summary>
    /// Strokes straight segments between absolute points, as wide as asked in points. Joins are
    /// rounded, and a path of fewer than two points draws nothing.
    /// </summary>
    public void DrawPolyline(IReadOnlyList<(double X, double Y)> points, string color, double width)
    {
        if (points.Count < 2)
            return;
        // 1 j sets round line joins, so sharp corners in the polyline do not end in mitred spikes.
        _c.Append(string.Create(CultureInfo.InvariantCulture, $"q {width:0.##} w 1 j {Hex(color)} RG {points[0].X:0.##} {points[0].Y:0.##} m "));
        foreach (var (sx, sy) in points.Skip(1))
            _c.Append(string.Create(CultureInfo.InvariantCulture, $"{sx:0.##} {sy:0.##} l "));
        _c.Append("S Q\n");
    }

    /// <summary>
    /// Fills the closed path between the points. A polygon with fewer than three points fills
    /// nothing.
    /// </summary>
    public void DrawPolygon(IReadOnlyList<(double X, double Y)> points, string color)
    {
        if (points.Count < 3)
            return;
        _c.Append(string.Create(CultureInfo.InvariantCulture, $"q {Hex(color)} rg {points[0].X:0.##} {points[0].Y:0.##} m "));
        foreach (var (sx, sy) in points.Skip(1))
            _c.Append(string.Create(CultureInfo.InvariantCulture, $"{sx:0.##} {sy:0.##} l "));
        _c.Append("h f Q\n");
    }

    /// <summary>A hex colour as the 0-1 fractions PDF user space sets strokes and fills in.</summary>
    private static string Hex(string hex)
    {
        var (r, g, b) = Rgb(hex);
        return Color(r, g, b);
    }

    private void Ensure(double height)
    {
        // With no page yet, the first call opens the cover-less first page with no running header;
        // otherwise a new page starts only when the block would cross the footer line at 64
        // points.
        if (_pages.Count == 0 || _y - height < Bottom)
            NewPage(first: _pages.Count == 0);
    }

    private void NewPage(bool first, bool landscape = false)
    {
        var page = _document.AddPage();
        page.Size = PdfSharp.PageSize.A4;
        if (landscape) {
            page.Width = XUnit.FromPoint(PageHeight);
            page.Height = XUnit.FromPoint(PageWidth);
            _landscape.Add(page);
        }
        var (pageWidth, pageHeight) = Size(page);

        // Three standard faces, declared in the page's resources so the stream can name them.
        var fonts = new PdfDictionary(_document);
        var serif = _brand.Serif;
        // /F1 and /F2 follow the brand's serif choice, while /F3 is always Courier; FontName maps
        // the fonts to these keys.
        fonts.Elements["/F1"] = StandardFont(serif ? "/Times-Roman" : "/Helvetica");
        fonts.Elements["/F2"] = StandardFont(serif ? "/Times-Bold" : "/Helvetica-Bold");
        fonts.Elements["/F3"] = StandardFont("/Courier");
        page.Resources.Elements["/Font"] = fonts;

        _c = new StringBuilder();
        _pages.Add((page, _c, new List<(double, double, double, double)>()));
        // On the first page the body starts at the top margin; later pages move it below the
        // running header.
        _y = pageHeight - Top;

        if (first)
            return;

        // Running header on every page after the first: the logo and the report's title, then
        // the confidential line, then the rule.
        var headerTop = pageHeight - Top + 4;
        var textLeft = Left;
        if (_logo != null) {
            var (w, h) = Fit(_logo, 70, 18);
            Image(Left, headerTop - 4, w, h);
            textLeft += w + 10;
        }
        // The title is cut to its first wrapped line, keeping 90 points clear at the right for the
        // confidential label.
        TextAt(textLeft, headerTop, PdfTextWriter.Wrap(PdfTextWriter.Clean(RunningTitle), PdfFont.Bold, 9, pageWidth - textLeft - 90).FirstOrDefault() ?? "", PdfFont.Bold, 9, Ink);
        TextRight(pageWidth, headerTop, Confidential.ToUpper(CultureInfo.CurrentCulture), PdfFont.Bold, 8, _primary);
        // The rule runs from the left margin to the page's right edge as given by Size, so it
        // spans the wider landscape width too.
        Fill(Left, headerTop - 9, pageWidth - Left, 1.2, _primary);
        _y = headerTop - 24;
    }

    /// <summary>The right edge and height a page in this report has, which a landscape one does
    /// not share with the portrait body.</summary>
    private (double Width, double Height) Size(PdfPage page)
        => _landscape.Contains(page) ? (PageHeight - Side, PageWidth) : (Right, PageHeight);

    /// <summary>Stamps every page with its footer — the part that needs the page count, so it
    /// cannot be drawn as the report goes — places the logos, and appends each page's own
    /// content stream.</summary>
    public void Finish()
    {
        FlushHeading();
        var total = _pages.Count;
        for (var number = 0; number < total; number++) {
            var (page, content, images) = _pages[number];
            var (width, height) = Size(page);
            // TextAt, Fill and Stroke always write to _c, so pointing it at each page's own
            // builder in turn is what lets the footer land on every page rather than only the
            // last.
            _c = content;   // TextAt appends to the page's own stream
            Stroke(Left, Bottom - 22, width, Bottom - 22, LineGray, 0.6);
            TextAt(Left, 30, Confidential + "  |  " + FooterNote, Regular, 7.5, Muted);
            TextRight(width, 30, PageOf(number + 1, total), PdfFont.Bold, 7.5, Muted);
            TextAt(Left, 20, _brand.FirmName, Regular, 7, Muted);
            if (images.Count > 0 && _logo != null) {
                // The stream's coordinates put the origin at the bottom left while XGraphics puts
                // it at the top left, so an image recorded at (x, y, w, h) is drawn at height - y
                // - h.
                using (var graphics = XGraphics.FromPdfPage(page)) {
                    foreach (var (x, y, w, h) in images)
                        graphics.DrawImage(_logo, x, height - y - h, w, h);
                }
            }
            // The content is encoded as Latin-1 to match the fonts' WinAnsi encoding; the footer
            // has to be appended to the page's builder before this line, or it never reaches the
            // stream.
            page.Contents.AppendContent().CreateStream(Encoding.Latin1.GetBytes(content.ToString()));
        }
    }

    private void Image(double x, double y, double w, double h)
    {
        // Images are only recorded here and drawn in Finish, because they are placed through
        // XGraphics rather than the hand-written stream.
        _pages[_pages.Count - 1].Images.Add((x, y, w, h));
    }

    private void TextAt(double x, double y, string text, PdfFont font, double size, string color)
    {
        _c.Append(string.Create(CultureInfo.InvariantCulture, $"BT {color} rg /{FontName(font)} {size:0.##} Tf {x:0.##} {y:0.##} Td ("));
        PdfTextWriter.AppendPdfString(_c, PdfTextWriter.Clean(text));
        _c.Append(") Tj ET\n");
    }

    private void TextRight(double right, double y, string text, PdfFont font, double size, string color)
        => TextAt(right - PdfTextWriter.Width(PdfTextWriter.Clean(text), font, size), y, text, font, size, color);

    private void Fill(double x, double y, double w, double h, string color)
        => _c.Append(string.Create(CultureInfo.InvariantCulture, $"{color} rg {x:0.##} {y:0.##} {w:0.##} {h:0.##} re f\n"));

    private void Stroke(double x1, double y1, double x2, double y2, string color, double width)
        => _c.Append(string.Create(CultureInfo.InvariantCulture, $"{width:0.##} w {color} RG {x1:0.##} {y1:0.##} m {x2:0.##} {y2:0.##} l S\n"));

    private static string FontName(PdfFont font) => font == PdfFont.Bold ? "F2" : font == PdfFont.Mono ? "F3" : "F1";

    private PdfDictionary StandardFont(string baseFont)
    {
        var font = new PdfDictionary(_document);
        font.Elements.SetName("/Type", "/Font");
        font.Elements.SetName("/Subtype", "/Type1");
        font.Elements.SetName("/BaseFont", baseFont);

        // WinAnsi rather than StandardEncoding, so accented names print as themselves.
        font.Elements.SetName("/Encoding", "/WinAnsiEncoding");
        return font;
    }

    private static string Color(double r, double g, double b)
        => string.Create(CultureInfo.InvariantCulture, $"{r:0.###} {g:0.###} {b:0.###}");

    public static (double R, double G, double B) Rgb(string hex)
    {
        // Only "#rrggbb" is read; a short form like "#abc", a missing '#' or a null falls back to
        // the default blue.
        if (hex is { Length: 7 } && hex[0] == '#'
            && int.TryParse(hex.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            return ((value >> 16 & 0xFF) / 255.0, (value >> 8 & 0xFF) / 255.0, (value & 0xFF) / 255.0);
        // A default blue, for a colour that cannot be read.
        return (0x0D / 255.0, 0x6E / 255.0, 0xFD / 255.0);
    }

    private static (double W, double H) Fit(XImage image, double maxW, double maxH)
    {
        // Math.Max keeps a zero-pixel image from dividing by zero.
        var w = Math.Max(1, image.PixelWidth);
        var h = Math.Max(1, image.PixelHeight);
        // The smaller ratio wins so the logo keeps its proportions within the box; a 400 by 100
        // logo in 170 by 56 scales by 0.425 to 170 by 42.5.
        var scale = Math.Min(maxW / w, maxH / h);
        return (w * scale, h * scale);
    }

    /// <summary>The logo, if the firm has one and it is an image we can place — a logo that will
    /// not decode is treated as no logo.</summary>
    private static XImage? LoadLogo(byte[]? content)
    {
        // Eight bytes or fewer cannot hold a PNG signature, and this check also guards the index
        // reads below.
        if (content == null || content.Length <= 8)
            return null;
        // PNG and JPEG only; anything else would throw on decode, and one bad logo must not lose
        // a report.
        var png = content[0] == 0x89 && content[1] == 0x50 && content[2] == 0x4E && content[3] == 0x47;
        var jpeg = content[0] == 0xFF && content[1] == 0xD8;
        if (!png && !jpeg)
            return null;
        try {
            // Any exception while decoding gives no logo rather than a failed report.
            return XImage.FromStream(new MemoryStream(content));
        } catch {
            return null;
        }
    }
}
