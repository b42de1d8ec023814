using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace CustomerPortal.Services.Wwft;

/// <summary>Codes of the consolidated sanctions lists.</summary>
public static class SanctionsLists
{
    public const string Eu = "eu";
    public const string NlTerrorism = "nl-terror";

    public static readonly string[] All = [Eu, NlTerrorism];

    /// <summary>
    /// Any code other than NlTerrorism gets the EU name, and likewise the EU icon below.
    /// </summary>
    public static string Name(string code) => code == NlTerrorism ? "National terrorism list NL" : "EU sanctions list";

    public static string Icon(string code) => code == NlTerrorism ? "🏛" : "🌐";
}

/// <summary>
/// One sheet of an OpenDocument spreadsheet, read as rows of plain text: <see cref="Rows"/> is a grid of cells, in order.
/// Empty cells before a non-empty cell are kept as empty strings.
/// </summary>
public sealed record OdsSheet(string Name, List<List<string>> Rows);

/// <summary>
/// A minimal reader for OpenDocument spreadsheets (.ods).
/// Only what the list needs is kept: the text of each cell (a <c>date</c> cell's typed value instead, so leap-year
/// mix-ups in the embedded text never get into a date), <c>table:number-columns-repeated</c> and
/// <c>table:number-rows-repeated</c> expanded, runs of empty rows kept as one.
/// </summary>
public static class OdsReader
{
    private const string TableNs = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    private const string TextNs = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    private const string OfficeNs = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";

    // Sanity caps against spreadsheets with implausible repeat counts or sizes.
    private const int MaxColumns = 200;
    private const int MaxRows = 50_000;
    private const int MaxRepeat = 1000;
    private const long MaxContentBytes = 64L * 1024 * 1024;

    public static List<OdsSheet> Read(Stream stream)
    {
        ZipArchive archive;
        try
        {
            // leaveOpen keeps the caller's stream open. The caller owns and disposes it.
            archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
        }
        catch (InvalidDataException)
        {
            throw new InvalidDataException("The file is not an OpenDocument spreadsheet (.ods): it is not a ZIP file.");
        }

        using (archive)
        {
            var entry = archive.GetEntry("content.xml");
            if (entry == null)
            {
                throw new InvalidDataException("The file is not an OpenDocument spreadsheet (.ods): it has no content.xml.");
            }
            // This is the declared uncompressed size. MaxCharactersInDocument below also limits
            // what is actually read.
            if (entry.Length > MaxContentBytes)
            {
                throw new InvalidDataException("The spreadsheet is too large.");
            }

            using var contentStream = entry.Open();
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
                MaxCharactersInDocument = MaxContentBytes,
            };
            try
            {
                using var xml = XmlReader.Create(contentStream, settings);
                return ReadSheets(xml);
            }
            catch (XmlException ex)
            {
                // XML errors, including a prohibited DTD or exceeding the character limit, reach
                // callers as InvalidDataException, like the ZIP errors above.
                throw new InvalidDataException($"The spreadsheet's content.xml cannot be read: {ex.Message}", ex);
            }
        }
    }

    private static List<OdsSheet> ReadSheets(XmlReader xml)
    {
        var sheets = new List<OdsSheet>();
        while (xml.Read())
        {
            if (xml.NodeType != XmlNodeType.Element || xml.NamespaceURI != TableNs || xml.LocalName != "table")
            {
                continue;
            }
            // A table without a name is named by its 1-based position.
            var name = xml.GetAttribute("name", TableNs) ?? $"{sheets.Count + 1}";
            var rows = new List<List<string>>();
            if (!xml.IsEmptyElement)
            {
                using (var table = xml.ReadSubtree())
                {
                    ReadRows(table, rows);
                }
            }
            sheets.Add(new OdsSheet(name, rows));
        }
        return sheets;
    }

    private static void ReadRows(XmlReader table, List<List<string>> rows)
    {
        // A subtree reader starts before its root, so the first Read lands on the table element
        // itself and the loop sees only its descendants.
        table.Read(); // position on <table:table>
        while (table.Read())
        {
            if (table.NodeType != XmlNodeType.Element || table.NamespaceURI != TableNs || table.LocalName != "table-row")
            {
                continue;
            }
            var repeat = Count(table.GetAttribute("number-rows-repeated", TableNs));
            var cells = new List<string>();
            if (!table.IsEmptyElement)
            {
                using (var row = table.ReadSubtree())
                {
                    cells = ReadCells(row);
                }
            }

            // Empty rows collapse to one whatever their repeat count. A leading empty row is still
            // kept as one entry.
            if (cells.Count == 0)
            {
                // A run of empty rows: one is enough.
                if (rows.Count == 0 || rows[^1].Count > 0)
                {
                    rows.Add([]);
                }
                continue;
            }
            for (var i = 0; i < Math.Min(repeat, MaxRepeat); i++)
            {
                // Each copy gets its own list, so the repeated rows never share one list instance.
                rows.Add(i == 0 ? cells : [.. cells]);
            }
            // This is checked after a row's copies are added, so one row can push the count past
            // MaxRows by up to MaxRepeat before this throws.
            if (rows.Count > MaxRows)
            {
                throw new InvalidDataException("The spreadsheet has too many rows.");
            }
        }
    }

    private static List<string> ReadCells(XmlReader row)
    {
        var cells = new List<string>();
        var pendingEmpty = 0;

        void AddCell(int repeat, string text)
        {
            if (text.Length == 0)
            {
                pendingEmpty += repeat;
                return;
            }
            // Empty cells are only added once a non-empty cell follows: trailing empty cells are dropped.
            while (pendingEmpty > 0 && cells.Count < MaxColumns)
            {
                cells.Add("");
                pendingEmpty--;
            }
            // The cap can stop the loop early. Resetting here stops leftover empties from being
            // added before a later cell.
            pendingEmpty = 0;
            for (var i = 0; i < repeat && cells.Count < MaxColumns; i++)
            {
                cells.Add(text);
            }
        }

        row.Read(); // position on <table:table-row>
        while (row.Read())
        {
            if (row.NodeType != XmlNodeType.Element || row.NamespaceURI != TableNs)
            {
                continue;
            }
            if (row.LocalName == "table-cell" || row.LocalName == "covered-table-cell")
            {
                var repeat = Count(row.GetAttribute("number-columns-repeated", TableNs));
                AddCell(repeat, ReadCell(row));
            }
        }
        return cells;
    }

    private static string ReadCell(XmlReader cell)
    {
        var valueType = cell.GetAttribute("value-type", OfficeNs);
        // A date cell's text is a display form of its typed value, so its typed value is taken;
        // other cells keep their text and fall back to the typed value.
        var typed = valueType switch
        {
            "date" => cell.GetAttribute("date-value", OfficeNs) is { Length: >= 4 } dateValue ? dateValue.Split('T')[0] : null,
            "float" or "percentage" or "currency" => cell.GetAttribute("value", OfficeNs),
            "boolean" => cell.GetAttribute("boolean-value", OfficeNs),
            _ => null,
        };
        if (cell.IsEmptyElement)
        {
            return typed?.Trim() ?? "";
        }

        // The cell's text: its paragraphs, separated by newlines; whitespace counts only inside a paragraph.
        var text = new StringBuilder();
        var paragraphs = 0;
        // This is a nesting depth, so whitespace between the cell's child elements is dropped and
        // whitespace inside a paragraph is kept.
        var inParagraph = 0;
        using var content = cell.ReadSubtree();
        content.Read(); // position on <table:table-cell>
        // This moves to the first child, or to the cell's end element, before the loop reads node
        // by node.
        content.Read();
        while (!content.EOF)
        {
            switch (content.NodeType)
            {
                case XmlNodeType.Element when content.NamespaceURI == OfficeNs && content.LocalName == "annotation":
                    content.Skip(); // annotation contents are not cell contents
                    // Skip already moved past the annotation, so the Read at the end of the loop
                    // must not run again.
                    continue;
                case XmlNodeType.Element when content.NamespaceURI == TextNs:
                    switch (content.LocalName)
                    {
                        case "p" or "h":
                            // The newline goes between paragraphs, never before the first one.
                            if (paragraphs++ > 0)
                            {
                                text.Append('\n');
                            }
                            if (!content.IsEmptyElement)
                            {
                                inParagraph++;
                            }
                            break;
                        case "s":
                            // text:s stands for c spaces, one when c is absent, at most 100.
                            text.Append(' ', Math.Min(Count(content.GetAttribute("c", TextNs)), 100));
                            break;
                        case "tab":
                            text.Append(' ');
                            break;
                        case "line-break":
                            text.Append('\n');
                            break;
                    }
                    break;
                case XmlNodeType.EndElement when content.NamespaceURI == TextNs && content.LocalName is "p" or "h":
                    inParagraph--;
                    break;
                case XmlNodeType.Text or XmlNodeType.CDATA:
                    text.Append(content.Value);
                    break;
                case XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace when inParagraph > 0:
                    text.Append(content.Value);
                    break;
            }
            content.Read();
        }

        var dateForm = text.ToString().Trim();
        // Date cells always return the typed date, even when the displayed text differs. Other
        // cells prefer their text and fall back to the typed value, so a cell with neither yields
        // "".
        return valueType == "date" && typed != null ? typed : (dateForm.Length > 0 ? dateForm : typed?.Trim()) ?? "";
    }

    /// <summary>
    /// A missing, zero, signed, padded, non-numeric or overflowing value counts as 1, because
    /// NumberStyles.None rejects signs and whitespace.
    /// </summary>
    private static int Count(string? value) =>
        int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n > 0 ? n : 1;
}
