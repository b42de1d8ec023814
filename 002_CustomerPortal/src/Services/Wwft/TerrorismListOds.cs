using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// Reads the Dutch national terrorism list, published as an OpenDocument spreadsheet: on each sheet a header row
/// names the columns (surname, first names, alias, date of birth, date of listing for persons; name for
/// organisations), and every row below it with a name is an entry.
/// </summary>
public static class TerrorismListOds
{
    public const string Programme = "Nationale terrorismelijst";

    public static TerrorismListResult Parse(Stream stream)
    {
        var names = new List<SanctionsName>();
        var warnings = new List<string>();
        foreach (var sheet in OdsReader.Read(stream))
        {
            Columns? columns = null;
            foreach (var row in sheet.Rows)
            {
                if (Columns.Of(row) is { } header)
                {
                    columns = header;
                    continue;
                }
                if (columns is null || row.All(string.IsNullOrWhiteSpace)) continue;
                names.AddRange(columns.Read(row, warnings));
            }
            if (columns is null && sheet.Rows.Any(r => r.Any(c => !string.IsNullOrWhiteSpace(c))))
                warnings.Add($"Sheet \"{sheet.Name}\" has no header row with a name column; it was skipped.");
        }
        return new TerrorismListResult(names, warnings);
    }

    private sealed record Columns(int Surname, int Given, int Name, int Alias, int Birth, int Listed)
    {
        private static int Find(List<string> row, params string[] words) =>
            row.FindIndex(c => words.Any(w => c.Contains(w, StringComparison.OrdinalIgnoreCase)));

        /// <summary>The columns a header row names, or null when the row is no header.</summary>
        public static Columns? Of(List<string> row)
        {
            var surname = Find(row, "achternaam", "surname", "last name");
            var given = Find(row, "voorna", "first name", "given");
            var name = surname >= 0 ? -1 : Find(row, "naam", "name");
            if (surname < 0 && name < 0) return null;
            return new Columns(surname, given, name, Find(row, "alias"), Find(row, "geboortedatum", "date of birth", "birth"),
                Find(row, "plaatsing", "besluit", "listed", "datum opname"));
        }

        private static string Cell(List<string> row, int i) => i >= 0 && i < row.Count ? row[i].Trim() : "";

        public IEnumerable<SanctionsName> Read(List<string> row, List<string> warnings)
        {
            var person = Surname >= 0;
            var name = person
                ? string.Join(" ", new[] { Cell(row, Given), Cell(row, Surname) }.Where(p => p.Length > 0))
                : Cell(row, Name);
            if (name.Length == 0) yield break;

            var birth = Date(Cell(row, Birth));
            if (person && Cell(row, Birth).Length > 0 && birth is null)
                warnings.Add($"The date of birth of {name} could not be read.");
            var id = "nl-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name.ToLowerInvariant() + "|" + birth)))[..16].ToLowerInvariant();
            var listed = Date(Cell(row, Listed));
            yield return new SanctionsName(id, name, person, birth ?? "", Programme, ListedOn: listed);
            foreach (var alias in Cell(row, Alias).Split([';', '\n', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                         .Where(a => a.Length > 0 && !a.Equals(name, StringComparison.OrdinalIgnoreCase)))
                yield return new SanctionsName(id, alias, person, birth ?? "", Programme, ListedOn: listed);
        }

        /// <summary>A date as yyyy-MM-dd: the typed value of a date cell, or written day-month-year.</summary>
        private static string? Date(string value) =>
            DateOnly.TryParseExact(value, ["yyyy-MM-dd", "d-M-yyyy", "d/M/yyyy", "d.M.yyyy"], CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d) ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
    }
}
