/*
 * Unit tests feed hand-built inputs to the Dutch terrorism list ODS parser and the EU sanctions
 * CSV parser. They check the names read, aliases, birth-date handling and warnings, and birth-date
 * matching through SanctionsMatcher.
 */
using CustomerPortal.Services.Wwft;

namespace CustomerPortal.Tests.Wwft;

public class WwftRulesTests
{
    [Fact]
    public void Terrorism_list_reads_persons_with_aliases_and_skips_sheets_without_a_header()
    {
        var list = TerrorismListOds.Parse(new MemoryStream(Ods.Sheet(
            ["Nationale terrorismelijst"],
            ["Achternaam", "Voornamen", "Alias", "Geboortedatum", "Datum plaatsing"],
            ["Jansen", "Piet", "P. J.", "01-02-1980", "03-04-2020"],
            ["de Boer", "Anna", "", "onbekend", ""])));

        // The alias becomes its own name entry after the person's full name, and the row without
        // an alias adds none.
        Assert.Equal(["Piet Jansen", "P. J.", "Anna de Boer"], list.Names.Select(n => n.Name));
        Assert.All(list.Names, n => Assert.True(n.IsPerson));
        // The day-month-year date 01-02-1980 is stored as ISO 1980-02-01.
        Assert.Equal("1980-02-01", list.Names[0].BirthDates);
        // An alias shares the logical id of the person it belongs to.
        Assert.Equal(list.Names[0].LogicalId, list.Names[1].LogicalId);
        // Anna de Boer's unreadable birth date "onbekend" yields a warning naming her.
        Assert.Contains(list.Warnings, w => w.Contains("Anna de Boer"));

        // A sheet without the header row yields no names.
        Assert.Empty(TerrorismListOds.Parse(new MemoryStream(Ods.Sheet(["no header here"]))).Names);
    }

    [Fact]
    public void Eu_list_row_with_a_line_break_in_a_remark_and_an_unknown_birth_day_still_matches()
    {
        // The quoted remark holds a semicolon and a line break yet stays in one row, and the birth
        // date's day 00 leaves the day unknown.
        var list = SanctionsCsv.Parse(new StringReader("Entity_LogicalId;NameAlias_WholeName;Entity_SubjectType_ClassificationCode;BirthDate_BirthDate;Entity_Remark\n"
            + "13;Piet Jansen;person;1970-03-00;\"Lived in Rotterdam;\nlater in Antwerp; Belgium\"\n14;Zwarte Handel Ltd;enterprise;;\n"));

        Assert.Equal(["Piet Jansen", "Zwarte Handel Ltd"], list.Select(n => n.Name));
        Assert.NotNull(SanctionsMatcher.CompareBirthDate(new DateOnly(1970, 3, 4), list[0].BirthDates));
        Assert.Null(SanctionsMatcher.CompareBirthDate(new DateOnly(1970, 4, 4), list[0].BirthDates));
    }
}
