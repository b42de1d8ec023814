/*
 * Turns an uploaded file's bytes into an ImportFile of sheets, each holding ImportRows of trimmed
 * strings tagged with their source row number. Read chooses the path from the extension and the
 * leading bytes. Text goes through Decode, an optional sep= line, DetectDelimiter and the
 * streaming ParseCsv. Workbook content goes to ReadXlsx, and ReadWorksheet reads a sheet part
 * using the shared strings from SharedStrings and the style indexes from DateStyles. On both paths
 * blank rows are dropped, more than MaxColumns columns throws ImportFileException, and a sheet
 * past MaxRowsRead rows comes back with TooManyRows set and no rows.
 */
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace CustomerPortal.Services.Imports;

/// <summary>
/// Reads an uploaded spreadsheet: comma, semicolon, tab or pipe separated text, or an .xlsx
/// workbook. Cells are returned as trimmed text. Numbers are written without a needless
/// fraction, and cells whose style marks them as dates are written as yyyy-MM-dd.
/// </summary>
public static partial class TabularReader
{
    public const int MaxFileBytes = 10 * 1024 * 1024;
    public const int MaxRows = 5_000;

    /// Rows kept before a sheet is marked as having too many rows.
    private const int MaxRowsRead = MaxRows + 1;

    /// A workbook part larger than this, once decompressed, is refused.
    private const long MaxPartBytes = 100L * 1024 * 1024;

    /// <summary>
    /// Checked against the field count of a CSV record in Limit and against the zero-based column
    /// index of a workbook cell in ReadWorksheet, so index 200 (column GS) already fails.
    /// </summary>
    private const int MaxColumns = 200;

    private const string MainNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string RelNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string PackageRelNs = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>
    /// The same four extensions that Read accepts by name; a .xls upload is refused with its own
    /// message.
    /// </summary>
    public static readonly string[] Extensions = [".csv", ".txt", ".tsv", ".xlsx"];

    public static ImportFile Read(string fileName, byte[] content)
    {
        // The OLE check runs before the zip check, so a file named .xlsx that is really an old
        // workbook gets the .xls message rather than a failed zip read.
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        // A .xls is an OLE compound file, nothing this can open; it is recognised by its
        // extension or by its signature.
        if (extension is ".xls" || IsOleFile(content))
            throw new ImportFileException(
                "This is an old Excel file (.xls). Open it in Excel and choose File > Save As > Excel " +
                "Workbook (.xlsx) or CSV, then upload that file.");
        // The signature alone is enough, so a .csv whose bytes start like a zip archive is read as
        // a workbook. Exactly four bytes do not match, because the length must exceed four.
        if (extension is ".xlsx" || (content.Length > 4 && content[0] == 'P' && content[1] == 'K' && content[2] == 3 && content[3] == 4))
            return ReadXlsx(content);
        if (extension is ".csv" or ".txt" or ".tsv")
            return ReadCsv(content);

        throw new ImportFileException("Upload a .csv, .txt, .tsv or .xlsx file.");
    }

    private static bool IsOleFile(byte[] content) => content.Length > 8
        && content[0] == 0xD0 && content[1] == 0xCF && content[2] == 0x11 && content[3] == 0xE0;

    public static ImportFile ReadCsv(byte[] content)
    {
        var (text, encoding) = Decode(content);

        char? forced = null;
        // A leading line such as "sep=;" forces the delimiter to its fifth character and is
        // removed. If there is no newline after it, nothing is left to parse.
        if (text.StartsWith("sep=", StringComparison.OrdinalIgnoreCase) && text.Length >= 5)
        {
            forced = text[4];
            var newline = text.IndexOf('\n');
            text = newline < 0 ? "" : text[(newline + 1)..];
        }

        var delimiter = forced ?? DetectDelimiter(text);
        var sheet = new ImportSheet { Name = "CSV" };
        // Counts every record after any sep= line, blank ones included, so a quoted field spanning
        // several lines still counts as one row.
        var sourceRow = 0;
        foreach (var record in ParseCsv(text, delimiter))
        {
            sourceRow++;
            if (record.All(string.IsNullOrWhiteSpace)) continue;
            // Rows are kept up to MaxRowsRead. The next non-blank record sets TooManyRows and
            // empties the list, so the caller sees the overflow rather than a truncated sheet.
            if (sheet.Rows.Count == MaxRowsRead)
            {
                sheet.TooManyRows = true;
                sheet.Rows.Clear();
                break;
            }
            sheet.Rows.Add(new ImportRow(sourceRow, Limit(record)));
        }

        return new ImportFile
        {
            Sheets = [sheet],
            Encoding = encoding,
            Delimiter = delimiter == '\t' ? "tab" : delimiter.ToString(),
        };
    }

    /// A byte order mark decides the encoding; without one, the bytes are read as UTF-8 and,
    /// when they are not valid UTF-8, as Windows-1252.
    public static (string Text, string Name) Decode(byte[] content)
    {
        // An empty or ASCII-only file has no mark and is valid UTF-8, so it is reported as UTF-8.
        if (content.Length >= 3 && content[0] == 0xEF && content[1] == 0xBB && content[2] == 0xBF)
            return (new UTF8Encoding(false).GetString(content, 3, content.Length - 3), "UTF-8");
        if (content.Length >= 2 && content[0] == 0xFF && content[1] == 0xFE)
            return (Encoding.Unicode.GetString(content, 2, content.Length - 2), "UTF-16");
        if (content.Length >= 2 && content[0] == 0xFE && content[1] == 0xFF)
            return (Encoding.BigEndianUnicode.GetString(content, 2, content.Length - 2), "UTF-16");

        try
        {
            return (new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(content), "UTF-8");
        }
        catch (DecoderFallbackException)
        {
            // This code page is taken straight from the provider, without registering the provider
            // for Encoding.GetEncoding. Windows-1252 maps every byte, so this fallback cannot
            // fail.
            return (CodePagesEncodingProvider.Instance.GetEncoding(1252)!.GetString(content), "Windows-1252");
        }
    }

    /// Splits the first 20 non-blank records with each candidate and takes the one whose first
    /// record, of at least two columns, is matched in column count by the most records; more
    /// columns break a tie, and ';' is tried first, so it wins an exact tie.
    public static char DetectDelimiter(string text)
    {
        // Only the first 20 records are used, so 64K characters is enough, even though the cut may
        // split the last record.
        var sample = text.Length > 65536 ? text[..65536] : text;
        var best = ';';
        // Rows starts at -1, so the first candidate whose first record has two or more columns
        // always wins over the default. If none qualifies, ';' is returned.
        var bestScore = (Rows: -1, Columns: 0);
        foreach (var candidate in new[] { ';', ',', '\t', '|' })
        {
            // Take(20) runs before the blank filter, so blank records still use up part of the 20.
            var columns = ParseCsv(sample, candidate).Take(20)
                .Where(record => !record.All(string.IsNullOrWhiteSpace))
                .Select(record => record.Count).ToList();
            if (columns.Count == 0 || columns[0] < 2) continue;
            // Example: "a;b;c\n1;2;3\n4;5" gives ';' the counts [3,3,2] and a score of (2 rows, 3
            // columns). ',' gives [1,1,1] and is skipped, because its first record has one column.
            var score = (columns.Count(c => c == columns[0]), columns[0]);
            if (score.Item1 > bestScore.Rows || (score.Item1 == bestScore.Rows && score.Item2 > bestScore.Columns))
            {
                bestScore = score;
                best = candidate;
            }
        }
        return best;
    }

    /// One field list per record. A quote opens a quoted field only when nothing but whitespace
    /// precedes it in the field; inside, "" stands for a quote. Unquoted text is kept as written.
    /// Records are streamed, so the caller can stop reading at the row limit.
    public static IEnumerable<List<string>> ParseCsv(string text, char delimiter)
    {
        var record = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        var i = 0;
        while (i < text.Length)
        {
            var c = text[i];
            // Inside quotes the delimiter and line breaks are ordinary text. This branch moves i
            // itself, because a doubled quote consumes two characters.
            if (quoted)
            {
                if (c == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i += 2; continue; }
                    // Text after the closing quote is appended as unquoted text, so "ab"c yields
                    // abc.
                    quoted = false;
                }
                else field.Append(c);
                i++;
                continue;
            }
            else if (c == '"' && field.ToString().Trim().Length == 0)
            {
                // Whitespace before the opening quote is dropped.
                field.Clear();
                quoted = true;
            }
            else if (c == delimiter)
            {
                record.Add(field.ToString());
                field.Clear();
            }
            else if (c is '\n' or '\r')
            {
                // A blank line gives a record of one empty field, which the callers treat as
                // blank.
                record.Add(field.ToString());
                field.Clear();
                yield return record;
                // Each record gets a new list, because the yielded one belongs to the caller from
                // then on.
                record = [];
                // CRLF counts as one break, and a lone CR is a break too.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
            }
            else field.Append(c);
            i++;
        }

        // A final record without a trailing newline is still returned, but text ending in a
        // newline adds no empty record. An unclosed quote makes the rest of the text one field.
        if (field.Length > 0 || record.Count > 0)
        {
            record.Add(field.ToString());
            yield return record;
        }
    }

    private static string[] Limit(List<string> record)
    {
        if (record.Count > MaxColumns)
            throw new ImportFileException($"The file has more than {MaxColumns} columns. Remove the columns you don't need.");
        return record.Select(v => v.Trim()).ToArray();
    }

    /// <summary>
    /// A new instance on each use. A document type declaration makes the reader throw, and no
    /// external resource is resolved.
    /// </summary>
    private static XmlReaderSettings ReaderSettings => new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreWhitespace = false };

    private static Stream Open(ZipArchiveEntry entry)
    {
        // Length is the uncompressed size recorded in the archive, checked before any byte is
        // inflated.
        if (entry.Length > MaxPartBytes)
            throw new ImportFileException("This workbook is too large to import.");
        return entry.Open();
    }

    private static XmlDocument? Load(ZipArchive zip, string path)
    {
        var entry = zip.GetEntry(path);
        // A missing part gives null; SharedStrings and DateStyles then return empty sets.
        if (entry is null) return null;
        using var stream = Open(entry);
        using var reader = XmlReader.Create(stream, ReaderSettings);
        var document = new XmlDocument { XmlResolver = null };
        document.Load(reader);
        return document;
    }

    private static List<string> SharedStrings(ZipArchive zip)
    {
        var strings = new List<string>();
        var document = Load(zip, "xl/sharedStrings.xml");
        if (document is null) return strings;
        // The order of the si elements is the index that a cell of type "s" refers to.
        foreach (XmlElement si in document.GetElementsByTagName("si", MainNs))
            strings.Add(Text(si));
        return strings;
    }

    /// The visible text of a string: all its text runs joined, without phonetic guides.
    private static string Text(XmlElement element)
    {
        var text = new StringBuilder();
        // The lookup searches all descendants, so the runs inside rich-text r elements are joined
        // as well.
        foreach (XmlElement t in element.GetElementsByTagName("t", MainNs))
        {
            if (t.ParentNode is XmlElement { LocalName: "rPh" }) continue;
            text.Append(t.InnerText);
        }
        return text.ToString();
    }

    /// The indexes of the cell styles that carry a date format, built-in or custom.
    private static HashSet<int> DateStyles(ZipArchive zip)
    {
        var styles = new HashSet<int>();
        var document = Load(zip, "xl/styles.xml");
        if (document is null) return styles;

        var custom = new HashSet<int>();
        foreach (XmlElement format in document.GetElementsByTagName("numFmt", MainNs))
        {
            if (int.TryParse(format.GetAttribute("numFmtId"), out var id) && IsDateFormat(format.GetAttribute("formatCode")))
                custom.Add(id);
        }

        var cellStyles = document.GetElementsByTagName("cellXfs", MainNs).OfType<XmlElement>().FirstOrDefault();
        if (cellStyles is null) return styles;

        var index = 0;
        // The position among the xf children of the first cellXfs is the number a cell's s
        // attribute refers to. An xf with an unreadable numFmtId still takes up an index.
        foreach (var style in cellStyles.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "xf"))
        {
            // Built-in ids 14–22 and 45–47 are the date and time formats; custom ids count only if
            // IsDateFormat accepted their code.
            var dateFormatted = int.TryParse(style.GetAttribute("numFmtId"), out var id)
                                && ((id >= 14 && id <= 22) || (id >= 45 && id <= 47) || custom.Contains(id));
            if (dateFormatted) styles.Add(index);
            index++;
        }
        return styles;
    }

    /// A format code is a date format when its date letters appear outside quotes, brackets and
    /// escapes, so a quoted or escaped "d" in "#,##0\ "d"" does not make it one.
    private static bool IsDateFormat(string code)
    {
        var text = new StringBuilder();
        var quoted = false;
        var bracketed = false;
        for (var i = 0; i < code.Length; i++)
        {
            var c = code[i];
            if (c == '"') { quoted = !quoted; continue; }
            if (quoted) continue;
            // The escaped character is skipped together with the backslash.
            if (c == '\\') { i++; continue; }
            // Bracketed sections such as colours or conditions are ignored.
            if (c == '[') { bracketed = true; continue; }
            if (c == ']') { bracketed = false; continue; }
            if (bracketed) continue;
            text.Append(char.ToLowerInvariant(c));
        }
        // Examples: "mmm yyyy" is a date, "mm:ss" is not (minutes with seconds), and "0.00" has
        // none of the letters.
        var format = text.ToString();
        // m is a month on its own, but minutes alongside h or s.
        return format.IndexOfAny(['d', 'y']) >= 0
               || (format.Contains('m') && !format.Contains('h') && !format.Contains('s'));
    }

    /// <summary>
    /// Reads the sheet as a stream. A cell element is turned into a node only when it sits inside a
    /// non-empty row, because cells is null outside one.
    /// </summary>
    private static ImportSheet ReadWorksheet(ZipArchiveEntry entry, string name, List<string> strings, HashSet<int> dateStyles, bool date1904)
    {
        var sheet = new ImportSheet { Name = name };
        using var stream = Open(entry);
        using var reader = XmlReader.Create(stream, ReaderSettings);

        var rowNumber = 0;
        Dictionary<int, string>? cells = null;
        var column = 0;

        reader.Read();
        while (!reader.EOF)
        {
            // ReadNode consumes the whole cell and leaves the reader on the following node, which
            // is why this branch does not call Read.
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "c" && reader.NamespaceURI == MainNs && cells is not null && !reader.IsEmptyElement)
            {
                // Without an r attribute a cell takes the column after the previous one.
                var index = ColumnIndex(reader.GetAttribute("r")) ?? column;
                column = index + 1;
                if (index >= MaxColumns)
                    throw new ImportFileException($"The file has more than {MaxColumns} columns. Remove the columns you don't need.");

                var type = reader.GetAttribute("t");
                var style = int.TryParse(reader.GetAttribute("s"), out var parsed) ? parsed : -1;
                var element = (XmlElement)new XmlDocument { XmlResolver = null }.ReadNode(reader)!;
                cells[index] = CellValue(element, type, style, strings, dateStyles, date1904);
            }
            else
            {
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "c" && reader.NamespaceURI == MainNs)
                    column = (ColumnIndex(reader.GetAttribute("r")) ?? column) + 1;
                else if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "row" && reader.NamespaceURI == MainNs)
                {
                    // A row without a valid r attribute follows the previous row number; an empty
                    // row element leaves cells null, so nothing is added for it.
                    rowNumber = int.TryParse(reader.GetAttribute("r"), out var parsed) ? parsed : rowNumber + 1;
                    cells = reader.IsEmptyElement ? null : [];
                    column = 0;
                }
                else if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "row" && cells is not null)
                {
                    // Add returns false once the row limit is passed, and reading stops there.
                    if (!Add(sheet, rowNumber, cells)) break;
                    cells = null;
                }
                reader.Read();
            }
        }

        return sheet;
    }

    private static bool Add(ImportSheet sheet, int rowNumber, Dictionary<int, string> cells)
    {
        // Rows with no cells or only whitespace are skipped before the limit check, so they never
        // count towards it.
        if (cells.Count == 0 || cells.Values.All(string.IsNullOrWhiteSpace)) return true;

        if (sheet.Rows.Count == MaxRowsRead)
        {
            sheet.TooManyRows = true;
            sheet.Rows.Clear();
            // The size is already known; the remaining rows are of no use.
            return false;
        }

        // Sized to the highest column index, with gaps filled by "". Cells at 0 and 3 give
        // ["a","","","d"].
        var values = new string[cells.Keys.Max() + 1];
        Array.Fill(values, "");
        foreach (var (index, value) in cells) values[index] = value.Trim();
        sheet.Rows.Add(new ImportRow(rowNumber, values));
        return true;
    }

    private static string CellValue(XmlElement cell, string? type, int style, List<string> strings, HashSet<int> dateStyles, bool date1904)
    {
        var value = cell.GetElementsByTagName("v", MainNs).OfType<XmlElement>().FirstOrDefault()?.InnerText;
        switch (type)
        {
            case "s":
                // NumberStyles.None rejects signs and whitespace; an index outside the shared
                // strings gives "".
                return int.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var index) && index < strings.Count
                    ? strings[index] : "";

            case "inlineStr":
                return cell.GetElementsByTagName("is", MainNs).OfType<XmlElement>().FirstOrDefault() is { } inline ? Text(inline) : "";

            case "str":
                return value ?? "";

            case "b":
                return value == "1" ? "TRUE" : "FALSE";

            // Error values such as #N/A are imported as empty cells.
            case "e":
                return "";

            case "d":
                return DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var date)
                    ? date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : value ?? "";

            // Cells with no type, or the type "n", end up here. A value that does not parse as a
            // number is returned as it is.
            default:
                if (value is null || !double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number))
                    return value ?? "";
                // A style of -1 (no s attribute) is never in the set, so unstyled numbers stay
                // numbers. A serial outside the supported range also falls through to a number.
                if (dateStyles.Contains(style) && SerialToDate(number, date1904) is { } serial)
                    return serial.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                return FormatNumber(number);
        }
    }

    /// Whole numbers without a fraction, others to 15 significant digits: "17.3", not
    /// "17.300000000000001".
    public static string FormatNumber(double number) => Math.Abs(number) < 1e15 && number == Math.Floor(number)
        ? number.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
        : number.ToString("G15", System.Globalization.CultureInfo.InvariantCulture);

    public static DateOnly? SerialToDate(double serial, bool date1904 = false)
    {
        // The 1904 system counts from 1904-01-01, which is 1462 in the 1900 serial: 0 in a 1904
        // workbook gives 1904-01-01.
        if (date1904) serial += 1462;
        if (serial < 1 || serial > 2958465) return null; // year 9999
        // Any time of day in the fraction is dropped.
        return DateOnly.FromDateTime(DateTime.FromOADate(serial));
    }

    /// <summary>
    /// Reads the leading capital letters as base 26 with A=1, so "B12" gives 1 and "AA3" gives 26
    /// (1×26+1, minus one). Lowercase letters or a leading digit give null.
    /// </summary>
    public static int? ColumnIndex(string? reference)
    {
        if (string.IsNullOrEmpty(reference)) return null;
        var column = 0;
        var length = 0;
        foreach (var c in reference)
        {
            if (c is < 'A' or > 'Z') break;
            column = column * 26 + (c - 'A' + 1);
            length++;
        }
        return length == 0 ? null : column - 1;
    }

    /// <summary>
    /// The inverse of ColumnIndex: 0 gives "A", and 26 gives "AA", because 27 splits into a last
    /// letter of (26 % 26) = A and a remaining 1 = A.
    /// </summary>
    public static string ColumnName(int index)
    {
        var name = "";
        for (index++; index > 0; index = (index - 1) / 26)
        {
            var letter = (index - 1) % 26;
            name = (char)('A' + letter) + name;
        }
        return name;
    }
}

/// <summary>
/// Thrown with messages written for the person who uploaded the file, telling them what to change.
/// </summary>
public sealed class ImportFileException(string message) : Exception(message);
