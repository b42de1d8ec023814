/*
 * Builds a minimal OpenDocument spreadsheet in memory: the rows become table rows of string cells
 * inside one table, written as the single content.xml entry of a zip.
 */
using System.IO.Compression;
using System.Security;

namespace CustomerPortal.Tests.Wwft;

/// <summary>A one-sheet OpenDocument spreadsheet with the given rows, as the national terrorism list is published.</summary>
static class Ods
{
    public static byte[] Sheet(params string[][] rows)
    {
        // Each value is XML-escaped with SecurityElement.Escape, so characters such as & or < in a
        // name cannot break the document.
        var cells = string.Concat(rows.Select(r => "<table:table-row>" + string.Concat(r.Select(c =>
            $"<table:table-cell office:value-type=\"string\"><text:p>{SecurityElement.Escape(c)}</text:p></table:table-cell>")) + "</table:table-row>"));
        var xml = "<office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" " +
                  "xmlns:table=\"urn:oasis:names:tc:opendocument:xmlns:table:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\">" +
                  $"<office:body><office:spreadsheet><table:table table:name=\"Personen\">{cells}</table:table></office:spreadsheet></office:body></office:document-content>";
        using var memory = new MemoryStream();
        // leaveOpen keeps the memory stream readable after the archive is disposed; the writer
        // closes first, then the archive writes its directory, and only then is ToArray taken.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(zip.CreateEntry("content.xml").Open()))
            writer.Write(xml);
        return memory.ToArray();
    }
}
