/*
 * Pins down the rules the recognition jobs rest on, calling the extractor, the amount reader and
 * the layout matchers directly, with no web host. An in-memory xlsx is built from named XML parts
 * so the extractor's cell and number format handling can be checked. Amounts and layout scores are
 * checked against fixed inputs with known results.
 */
using System.IO.Compression;
using CustomerPortal.Services.Recognition;

namespace CustomerPortal.Tests.Recognition;

/// <summary>The rules the recognition jobs rest on.</summary>
public class RecognitionRulesTests
{
    /// <summary>
    /// Builds a zip in memory from name and text pairs. leaveOpen keeps the stream usable after the
    /// archive is disposed, and disposing the archive is what writes its directory, so ToArray must
    /// come after the using block ends.
    /// </summary>
    private static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var output = new MemoryStream();
        // Each entry's writer is disposed before the next entry is opened, since a Create-mode
        // archive takes one open entry at a time.
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
            foreach (var (name, text) in entries)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(text);
        return output.ToArray();
    }

    [Fact]
    public async Task Excel_cells_are_read_with_their_number_format_and_a_broken_file_is_unreadable()
    {
        const string s = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        var xlsx = Zip(
            ("xl/workbook.xml", $"<workbook xmlns=\"{s}\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Saldi\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>"),
            ("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Target=\"worksheets/sheet1.xml\"/></Relationships>"),
            ("xl/sharedStrings.xml", $"<sst xmlns=\"{s}\"><si><t>Saldo spaarrekening</t></si></sst>"),
            ("xl/styles.xml", $"<styleSheet xmlns=\"{s}\"><cellXfs><xf numFmtId=\"0\"/><xf numFmtId=\"4\"/></cellXfs></styleSheet>"),
            ("xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"{s}\"><sheetData><row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"C1\" s=\"1\"><v>1234.5</v></c></row></sheetData></worksheet>"));
        // An engine without OCR shows that spreadsheet text is read without any OCR.
        var extractor = new TextExtractor(new UnavailableOcrEngine());

        // In the sheet, A1 is shared string 0, and C1 uses style 1, the second cellXfs entry,
        // whose numFmtId 4 is the built-in two-decimal thousands format.
        var read = await extractor.ExtractAsync("saldi.xlsx", xlsx, CancellationToken.None);
        Assert.Contains("Saldo spaarrekening", read.Text);
        // 1234.5 with that format comes out as "1.234,50": a dot groups the thousands, a comma
        // sets off the decimals, and two decimals are always shown.
        Assert.Contains("1.234,50", read.Text);
        // Three bytes are no valid docx, so extraction throws UnreadableFileException with reason
        // code "unreadable" rather than returning empty text.
        var error = await Assert.ThrowsAsync<UnreadableFileException>(() => extractor.ExtractAsync("kapot.docx", [1, 2, 3], CancellationToken.None));
        Assert.Equal("unreadable", error.ReasonCode);
    }

    [Fact]
    public void Dash_cents_make_a_figure_money_even_where_it_looks_like_a_year()
    {
        // ",-" after a figure marks it as whole euros, so 2000 and "2 025" (grouped with a space)
        // are read as amounts and not as years.
        var read = AmountReader.Read(TextLayout.FromText("Fiscaal loon 2000,-\nBijtelling auto 2 025,-"),
            new Dictionary<string, string[]> { ["fiscal-wage"] = ["Fiscaal loon"], ["car"] = ["Bijtelling auto"] });
        Assert.Equal(2000m, read["fiscal-wage"].Value);
        Assert.Equal(2025m, read["car"].Value);
    }

    [Fact]
    public void Layout_match_is_the_share_of_anchors_on_the_page_and_labels_count_alike()
    {
        // The layout has one anchor and one label; only the anchor is on the page, so 1 of 2
        // matches and the score is 50.
        Assert.Equal(50, LearnedLayouts.Match(["bank:ABNA"], ["belastingdienst"], ["bank:ABNA"], ["anders"]));
        // With nothing to compare on one side the score is 0.
        Assert.Equal(0, LearnedLayouts.Match([], [], ["bank:ABNA"], []));
        // The variant match also takes a field-label list; for these inputs the expected score is
        // 75.
        Assert.Equal(75, LayoutVariants.Match(["bank:ABNA"], ["belastingdienst"], ["naam", "adres", "iban", "saldo"],
            ["bank:ABNA"], ["belastingdienst"], ["naam", "adres"]));
    }
}
