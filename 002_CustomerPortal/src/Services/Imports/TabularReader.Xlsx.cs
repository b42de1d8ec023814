/*
 * Opens the uploaded bytes as an in-memory zip and reads the workbook part for its list of sheets.
 * The relations part maps each sheet's relationship id to a worksheet path. Each worksheet found
 * goes to ReadWorksheet, together with the shared strings, the date styles and the 1904 date flag,
 * which are read once for the whole workbook. Zip and XML read failures become an
 * ImportFileException with a message for the user.
 */
using System.IO.Compression;
using System.Xml;

namespace CustomerPortal.Services.Imports;

public static partial class TabularReader
{
    /// <summary>
    /// Reads every sheet of an .xlsx workbook, in the workbook's order, through the sheet
    /// relations of the workbook part.
    /// </summary>
    private static ImportFile ReadXlsx(byte[] content)
    {
        try
        {
            using var zip = new ZipArchive(new MemoryStream(content), ZipArchiveMode.Read);
            var workbook = Load(zip, "xl/workbook.xml")
                ?? throw new ImportFileException("This file is not an Excel workbook. Save it as .xlsx or CSV and upload that file.");
            // Relationship ids are compared exactly. Without a relations part this stays empty, so
            // no sheet resolves and the no-sheets error below is thrown.
            var targets = new Dictionary<string, string>(StringComparer.Ordinal);
            if (Load(zip, "xl/_rels/workbook.xml.rels") is { } relations)
                foreach (XmlElement relation in relations.GetElementsByTagName("Relationship", PackageRelNs))
                    targets[relation.GetAttribute("Id")] = relation.GetAttribute("Target");
            // Both "1" and "true" turn on 1904 dates. A missing attribute reads as an empty string
            // and so as false.
            var date1904 = workbook.GetElementsByTagName("workbookPr", MainNs).OfType<XmlElement>().FirstOrDefault()
                ?.GetAttribute("date1904") is "1" or "true";
            var strings = SharedStrings(zip);
            var dateStyles = DateStyles(zip);

            var file = new ImportFile();
            foreach (XmlElement sheet in workbook.GetElementsByTagName("sheet", MainNs))
            {
                // A sheet whose relationship id has no target is skipped without an error.
                if (!targets.TryGetValue(sheet.GetAttribute("id", RelNs), out var target)) continue;
                // An absolute target like "/xl/worksheets/sheet1.xml" loses its slash; a relative
                // "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml".
                var path = target.StartsWith('/') ? target[1..] : "xl/" + target;
                if (zip.GetEntry(path) is { } entry)
                    file.Sheets.Add(ReadWorksheet(entry, sheet.GetAttribute("name"), strings, dateStyles, date1904));
            }
            // The catch below only takes zip and XML errors, so this message and the one above
            // reach the caller unchanged.
            if (file.Sheets.Count == 0)
                throw new ImportFileException("This workbook holds no sheets to import.");
            return file;
        }
        catch (Exception ex) when (ex is InvalidDataException or XmlException)
        {
            throw new ImportFileException("This file is not a readable Excel workbook. Save it as .xlsx or CSV and upload that file.");
        }
    }
}
