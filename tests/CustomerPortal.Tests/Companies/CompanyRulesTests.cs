/*
 * Unit tests for the static rules beneath the client list: the tabular reader for xlsx and csv
 * uploads, date parsing of import fields, RVO open-data parsing, duplicate-location detection,
 * folding company rows into a holding tree, and reading share-register and UBO-extract text. Each
 * test builds its input in memory and calls the static method directly, with no database or web
 * host. The Workbook helper lets the xlsx test assemble a minimal zip package part by part.
 */
using System.IO.Compression;
using System.Text;
using CustomerPortal.Data;
using CustomerPortal.Pages.Admin.Customers;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Imports;
using CustomerPortal.Services.Rvo;

namespace CustomerPortal.Tests.Companies;

/// <summary>The rules the client list, locations, import and subsidy jobs rest on.</summary>
public class CompanyRulesTests
{
    /// <summary>
    /// Builds an in-memory zip with one UTF-8 entry per (path, xml) pair, in the order given, so
    /// the package holds only the parts passed in.
    /// </summary>
    private static byte[] Workbook(params (string Path, string Xml)[] parts)
    {
        using var memory = new MemoryStream();
        // The archive gets its own using block so it is disposed before ToArray, because
        // ZipArchive writes the central directory only on dispose; reading the stream earlier
        // would give an incomplete zip.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
            foreach (var (path, xml) in parts)
                using (var writer = new StreamWriter(zip.CreateEntry(path).Open(), Encoding.UTF8)) writer.Write(xml);
        return memory.ToArray();
    }

    /// <summary>
    /// The SpreadsheetML namespace for workbook, shared-string and sheet parts; Rel is the
    /// relationships namespace behind the r:id attribute.
    /// </summary>
    private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    [Fact]
    public void An_xlsx_workbook_is_read_sheet_by_sheet_with_shared_strings()
    {
        // The sheet name leads through r:id to the relationships part and on to the sheet part; A1
        // and A2 are shared-string indexes 0 and 1, B1 is an inline string and B2 a plain value.
        var file = TabularReader.Read("clients.xlsx", Workbook(
            ("xl/workbook.xml", $"<workbook xmlns=\"{Main}\" xmlns:r=\"{Rel}\"><sheets><sheet name=\"Clients\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>"),
            ("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Target=\"worksheets/sheet1.xml\"/></Relationships>"),
            ("xl/sharedStrings.xml", $"<sst xmlns=\"{Main}\"><si><t>Name</t></si><si><t>Acme BV</t></si></sst>"),
            ("xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"{Main}\"><sheetData><row r=\"1\"><c r=\"A1\" t=\"s\"><v>0</v></c><c r=\"B1\" t=\"inlineStr\"><is><t>KvK</t></is></c></row><row r=\"2\"><c r=\"A2\" t=\"s\"><v>1</v></c><c r=\"B2\"><v>12345678</v></c></row></sheetData></worksheet>")));

        var sheet = Assert.Single(file.Sheets);
        Assert.Equal("Clients", sheet.Name);
        // Rows[1] is the second row, so the header row is kept as row 0; the shared-string index
        // resolves to its text and the number comes back as text.
        Assert.Equal(new[] { "Acme BV", "12345678" }, sheet.Rows[1].Cells);
        // A zip with no workbook part is reported as ImportFileException rather than as a raw zip
        // or XML error.
        Assert.Throws<ImportFileException>(() => TabularReader.Read("broken.xlsx", Workbook(("xl/other.xml", "<x/>"))));
    }

    [Fact]
    public void A_csv_file_keeps_quoted_fields_whole_and_a_bare_year_is_that_year()
    {
        // The separator inside the quoted first field must not split it, so the data row has two
        // cells, with the quotes removed.
        var sheet = Assert.Single(TabularReader.Read("clients.csv", Encoding.UTF8.GetBytes("Name;City\n\"Acme; BV\";Utrecht\n")).Sheets);
        Assert.Equal(new[] { "Acme; BV", "Utrecht" }, sheet.Rows[1].Cells);
        // A four-digit year on its own parses to the first of January of that year.
        Assert.Equal(new DateOnly(1998, 1, 1), ImportFields.ParseDate("1998"));
    }

    [Fact]
    public void Rvo_open_data_gives_schemes_with_their_lists_and_dates()
    {
        // The second object has no id and is dropped; sectors mixes an object with a name and a
        // plain string, and both are read as names.
        var items = RvoOpenData.Parse("""
            [{"id":"wbso","title":"WBSO","url":"https://x/wbso","sectors":[{"name":"ICT"},"Industrie"],"status":"Open","closesOn":"2026-12-31"},
             {"title":"no id"}]
            """);
        var wbso = Assert.Single(items);
        Assert.Equal(new[] { "ICT", "Industrie" }, wbso.Sectors);
        Assert.Equal(new DateOnly(2026, 12, 31), wbso.ClosesOn);
        Assert.Equal("open", RvoOpenData.StatusKind(wbso.Status));
        Assert.Equal("closed", RvoOpenData.StatusKind("Gesloten"));
        // Input that is not JSON gives an empty list instead of throwing.
        Assert.Empty(RvoOpenData.Parse("not json"));
    }

    [Fact]
    public void Locations_at_one_address_merge_only_when_nothing_typed_disagrees()
    {
        // Every location made here shares postcode, house number, street and city, so only name,
        // establishment number and main flag differ.
        static CompanyLocation At(string? name, string? number, bool main = false) => new()
        {
            Id = Guid.NewGuid(), Postcode = "1011 AB", HouseNumber = "12", Street = "Damrak", City = "Amsterdam",
            Name = name, Vestigingsnummer = number, IsMain = main,
        };
        // The twin has no name or number, so nothing typed conflicts with the main one; the shop
        // has its own of both and conflicts.
        var (head, twin, shop) = (At("Head office", "000012345678", main: true), At(null, null), At("Shop", "000087654321"));

        Assert.True(DuplicateLocations.Exact(head, twin));
        Assert.False(DuplicateLocations.Exact(head, shop));
        // With no pair marked as kept apart, two pairs come back among the three; excluding the
        // twin–shop key below leaves only the pair with the main location.
        Assert.Equal(2, DuplicateLocations.Possible([head, twin, shop], new HashSet<string>()).Count);
        var pair = Assert.Single(DuplicateLocations.Possible([head, twin, shop], new HashSet<string> { DuplicateLocations.KeptKey(twin.Id, shop.Id) }));
        // In the remaining pair the main location is the one to keep.
        Assert.Same(head, pair.Keep);
    }

    [Fact]
    public void A_company_held_by_a_held_company_stands_under_its_holders_copy_in_the_client_tree()
    {
        // Only id and name are set; the other positional values are null, zero or the Unknown
        // legal form.
        static IndexModel.Row Row(string name) => new(Guid.NewGuid(), name, name, null, CustomerStatus.Active, null, 0, null, null, LegalForm.Unknown);
        var (holding, middle, bottom) = (Row("Alpha Holding B.V."), Row("Beta B.V."), Row("Gamma B.V."));

        // Two 100 % holdings chain three companies; Fold returns only the top one as a root, with
        // each held company nested under its holder rather than listed as a separate root.
        var roots = IndexModel.Fold([holding, middle, bottom], [new(holding.Id, middle.Id, 100), new(middle.Id, bottom.Id, 100)]);

        var top = Assert.Single(roots);
        Assert.Equal("Beta B.V.", Assert.Single(top.Children).DisplayName);
        Assert.Equal("Gamma B.V.", Assert.Single(top.Children[0].Children).DisplayName);
    }

    [Fact]
    public void A_register_reads_the_name_and_given_names_label_and_a_ubo_since_line_stays_with_its_ubo()
    {
        // The holder's name is taken from the combined name-and-given-names label.
        var holder = Assert.Single(CorporateDocuments.ReadShareRegister(string.Join('\n', "Register van aandeelhouders van Acme BV",
            "Naam en voornamen: Jan de Vries", "Aantal aandelen: 100")).Shareholders);
        Assert.Equal("Jan de Vries", holder.Name);

        // The since line belongs to the UBO block it follows; 01-03-2020 read day-first gives 1
        // March 2020.
        var ubo = Assert.Single(CorporateDocuments.ReadUboExtract(string.Join('\n', "Naam vennootschap: Acme BV", "UBO 1",
            "Naam: Jan de Vries", "UBO sinds: 01-03-2020")).Ubos);
        Assert.Equal(("Jan de Vries", new DateOnly(2020, 3, 1)), (ubo.Name, ubo.Since));
    }
}
