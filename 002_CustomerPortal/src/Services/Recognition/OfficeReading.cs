using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using PdfSharp.Pdf;

namespace CustomerPortal.Services.Recognition;

/// <summary>Word (.docx) and Excel (.xlsx) files: their text as blocks, printed as PDF pages
/// (OfficePdf), so that they are read and shown like any PDF.</summary>
public static class OfficeReading
{
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>A .docx or .xlsx file.</summary>
    public static bool IsOffice(string? fileName) =>
        fileName is not null && TextExtractor.OfficeExtensions.Contains(Path.GetExtension(fileName).ToLowerInvariant());

    /// <summary>The old binary Word and Excel formats, which are not read.</summary>
    public static bool IsOldFormat(string? fileName) =>
        fileName is not null && Path.GetExtension(fileName).ToLowerInvariant() is ".doc" or ".xls";

    /// <summary>Whether the file can be shown as page pictures: a PDF, a picture or an Office file.</summary>
    public static bool ShowsPages(string? fileName)
    {
        if (fileName is null) return false;
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        return ext == ".pdf" || TextExtractor.PictureExtensions.Contains(ext) || IsOffice(fileName);
    }

    /// <summary>An Office file as PDF pages; any other file as it is.</summary>
    public static byte[] ForPages(string fileName, byte[] content) =>
        IsOffice(fileName) ? ToPdf(content, Path.GetExtension(fileName).ToLowerInvariant()) : content;

    /// <summary>Prints the blocks of a .docx or .xlsx file as a PDF.</summary>
    public static byte[] ToPdf(byte[] content, string ext)
    {
        IReadOnlyList<OfficeBlock> blocks;
        try
        {
            using var zip = new ZipArchive(new MemoryStream(content), ZipArchiveMode.Read);
            blocks = ext == ".xlsx" ? Workbook(zip) : Document(zip);
        }
        catch (Exception ex) when (ex is InvalidDataException or System.Xml.XmlException or IOException)
        {
            throw new UnreadableFileException("unreadable", "The Office file could not be opened.");
        }
        var document = new PdfDocument();
        var printer = new OfficePdf(document);
        foreach (var block in blocks) printer.Add(block);
        printer.Finish();
        using var output = new MemoryStream();
        document.Save(output);
        return output.ToArray();
    }

    private static XDocument? Part(ZipArchive zip, string path)
    {
        var entry = zip.GetEntry(path);
        if (entry is null) return null;
        using var stream = entry.Open();
        return XDocument.Load(stream);
    }

    private static List<OfficeBlock> Document(ZipArchive zip)
    {
        var body = Part(zip, "word/document.xml")?.Root?.Element(W + "body")
            ?? throw new InvalidDataException("No word/document.xml.");
        var blocks = new List<OfficeBlock>();
        foreach (var element in body.Elements())
        {
            if (element.Name == W + "p") blocks.Add(Paragraph(element));
            else if (element.Name == W + "tbl")
                blocks.Add(new OfficeTable(element.Elements(W + "tr")
                    .Select(tr => (IReadOnlyList<OfficeCell>)tr.Elements(W + "tc")
                        .Select(tc => new OfficeCell(string.Join("\n", tc.Elements(W + "p").Select(ParagraphText))))
                        .ToList())
                    .ToList()));
        }
        return blocks;
    }

    private static string ParagraphText(XElement p) =>
        string.Concat(p.Descendants().Select(e =>
            e.Name == W + "t" ? e.Value : e.Name == W + "tab" ? "\t" : e.Name == W + "br" ? "\n" : ""));

    private static OfficeParagraph Paragraph(XElement p)
    {
        var style = p.Element(W + "pPr")?.Element(W + "pStyle")?.Attribute(W + "val")?.Value ?? "";
        var level = style.StartsWith("Heading1", StringComparison.OrdinalIgnoreCase) || style.StartsWith("Kop1", StringComparison.OrdinalIgnoreCase) || style == "Title" ? 1
            : style.StartsWith("Heading", StringComparison.OrdinalIgnoreCase) || style.StartsWith("Kop", StringComparison.OrdinalIgnoreCase) ? 2 : 0;
        var runs = p.Descendants(W + "r").Where(r => r.Element(W + "t") is not null).ToList();
        var bold = runs.Count > 0 && runs.All(r => r.Element(W + "rPr")?.Element(W + "b") is { } b
            && b.Attribute(W + "val")?.Value is null or "1" or "true");
        return new OfficeParagraph(ParagraphText(p), bold || level > 0, level);
    }

    private static List<OfficeBlock> Workbook(ZipArchive zip)
    {
        var book = Part(zip, "xl/workbook.xml")?.Root ?? throw new InvalidDataException("No xl/workbook.xml.");
        var targets = (Part(zip, "xl/_rels/workbook.xml.rels")?.Root?.Elements(Rel + "Relationship") ?? [])
            .ToDictionary(r => (string)r.Attribute("Id")!, r => (string)r.Attribute("Target")!);
        var strings = (Part(zip, "xl/sharedStrings.xml")?.Root?.Elements(S + "si") ?? [])
            .Select(si => string.Concat(si.Descendants(S + "t").Select(t => t.Value))).ToList();
        var formats = Formats(Part(zip, "xl/styles.xml")?.Root);
        var blocks = new List<OfficeBlock>();
        foreach (var sheet in book.Descendants(S + "sheet"))
        {
            if (sheet.Attribute(R + "id")?.Value is not { } id || !targets.TryGetValue(id, out var target)) continue;
            var path = target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target;
            var data = Part(zip, path)?.Root?.Element(S + "sheetData");
            if (data is null) continue;
            var rows = new List<IReadOnlyList<OfficeCell>>();
            foreach (var row in data.Elements(S + "row"))
            {
                var cells = new List<OfficeCell>();
                foreach (var c in row.Elements(S + "c"))
                {
                    var column = Column((string?)c.Attribute("r"));
                    while (column > cells.Count) cells.Add(new OfficeCell(""));
                    cells.Add(Cell(c, strings, formats));
                }
                if (cells.Any(cell => cell.Text.Length > 0)) rows.Add(cells);
            }
            if (rows.Count == 0) continue;
            var width = rows.Max(r => r.Count);
            var table = new OfficeTable(rows.Select(r => (IReadOnlyList<OfficeCell>)r.Concat(
                Enumerable.Repeat(new OfficeCell(""), width - r.Count)).ToList()).ToList());
            blocks.Add(new OfficeNewPage(OfficePdf.NeedsLandscape(table)));
            blocks.Add(new OfficeParagraph((string?)sheet.Attribute("name") ?? "", true, 2));
            blocks.Add(table);
        }
        return blocks;
    }

    /// <summary>The zero-based column of a cell reference such as "C7", or -1.</summary>
    private static int Column(string? reference)
    {
        if (reference is null) return -1;
        var column = 0;
        foreach (var ch in reference.TakeWhile(char.IsLetter)) column = column * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
        return column - 1;
    }

    private static OfficeCell Cell(XElement c, List<string> strings, List<CellFormat> formats)
    {
        var type = (string?)c.Attribute("t");
        var value = c.Element(S + "v")?.Value;
        switch (type)
        {
            case "s":
                return new OfficeCell(int.TryParse(value, out var i) && i >= 0 && i < strings.Count ? strings[i] : "");
            case "inlineStr":
                return new OfficeCell(string.Concat(c.Descendants(S + "t").Select(t => t.Value)));
            case "b":
                return new OfficeCell(value == "1" ? "WAAR" : "ONWAAR");
            case "str" or "e":
                return new OfficeCell(value ?? "");
        }
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            return new OfficeCell(value ?? "");
        var style = int.TryParse((string?)c.Attribute("s"), out var s) && s >= 0 && s < formats.Count ? formats[s] : new CellFormat(FormatKind.General);
        return new OfficeCell(Format(number, style), style.Kind is not (FormatKind.Date or FormatKind.Time));
    }

    private static string Format(double number, CellFormat format)
    {
        var nl = CultureInfo.GetCultureInfo("nl-NL");
        switch (format.Kind)
        {
            case FormatKind.Date:
            case FormatKind.Time:
                if (number < 0 || number > 2958465) return number.ToString(nl);
                var moment = DateTime.FromOADate(number);
                var time = format.Seconds ? "HH:mm:ss" : "HH:mm";
                return moment.ToString(format.Kind == FormatKind.Time ? time : format.WithTime ? "dd-MM-yyyy " + time : "dd-MM-yyyy", nl);
            case FormatKind.Percent:
                return (number * 100).ToString("N" + format.Decimals, nl) + "%";
            case FormatKind.Fixed:
                var text = number.ToString((format.Thousands ? "N" : "F") + format.Decimals, nl);
                return format.Euro ? "€ " + text : text;
            default:
                return number.ToString(nl);
        }
    }

    /// <summary>The number format of each cell style (cellXfs), from the built-in ids and the
    /// workbook's own format codes.</summary>
    private static List<CellFormat> Formats(XElement? styles)
    {
        if (styles is null) return [];
        var codes = (styles.Element(S + "numFmts")?.Elements(S + "numFmt") ?? [])
            .ToDictionary(f => (int)f.Attribute("numFmtId")!, f => (string?)f.Attribute("formatCode") ?? "");
        return (styles.Element(S + "cellXfs")?.Elements(S + "xf") ?? []).Select(xf =>
        {
            var id = (int?)xf.Attribute("numFmtId") ?? 0;
            return id switch
            {
                1 => new CellFormat(FormatKind.Fixed),
                2 => new CellFormat(FormatKind.Fixed, 2),
                3 => new CellFormat(FormatKind.Fixed, 0, true),
                4 => new CellFormat(FormatKind.Fixed, 2, true),
                9 => new CellFormat(FormatKind.Percent),
                10 => new CellFormat(FormatKind.Percent, 2),
                >= 14 and <= 17 => new CellFormat(FormatKind.Date),
                >= 18 and <= 21 => new CellFormat(FormatKind.Time, Seconds: id is 19 or 21),
                22 => new CellFormat(FormatKind.Date, WithTime: true),
                _ when codes.TryGetValue(id, out var code) => FromCode(code),
                _ => new CellFormat(FormatKind.General),
            };
        }).ToList();
    }

    private static CellFormat FromCode(string code)
    {
        var plain = System.Text.RegularExpressions.Regex.Replace(code.Split(';')[0], "\"[^\"]*\"|\\[[^\\]]*\\]", "");
        var euro = code.Contains('€');
        var lower = plain.ToLowerInvariant();
        var hasDate = lower.Contains('y') || lower.Contains('d') || lower.Contains("mmm");
        var hasTime = lower.Contains('h') || lower.Contains('s');
        if (hasDate) return new CellFormat(FormatKind.Date, WithTime: hasTime, Seconds: lower.Contains('s'));
        if (hasTime) return new CellFormat(FormatKind.Time, Seconds: lower.Contains('s'));
        var dot = plain.IndexOf('.');
        var decimals = dot < 0 ? 0 : plain[(dot + 1)..].TakeWhile(ch => ch is '0' or '#').Count();
        if (plain.Contains('%')) return new CellFormat(FormatKind.Percent, decimals);
        if (plain.Contains('0') || plain.Contains('#'))
            return new CellFormat(FormatKind.Fixed, decimals, plain.Contains(','), euro);
        return new CellFormat(FormatKind.General);
    }
}
