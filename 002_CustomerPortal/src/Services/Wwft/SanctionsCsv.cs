using CustomerPortal.Data;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// One name of the list as screening sees it. A person or entity can appear under
/// several names (name plus aliases), so <see cref="LogicalId"/> together with
/// <see cref="Name"/> is the key: every distinct name of an entry is its own record.
/// </summary>
public record SanctionsName(
    string LogicalId,
    string Name,
    bool IsPerson,
    string BirthDates,
    string Programme,
    string? Citizenships = null,
    string? Countries = null,
    string? ListedOn = null);

/// <summary>
/// Reads the EU consolidated list "CSV format 1.1" as one flat file with a header row.
/// Field names are the EU's names: a field starting with "Entity" covers one entry in
/// the list (linked rows repeat it), a field starting with "NameAlias" is a name of
/// that entry, so several rows can share the same logical id.
/// </summary>
public static class SanctionsCsv
{
    /// <returns>
    /// The names in the file, one per distinct logical id and name, each with the data
    /// gathered from all rows of its logical id.
    /// </returns>
    public static List<SanctionsName> Parse(TextReader reader)
    {
        // Only the header row is required; a file with a header and no data rows yields an empty
        // list.
        var header = reader.ReadLine()
                     ?? throw new InvalidDataException("The sanctions list is empty.");

        // format 1.1 is ";"-separated, tolerate a ","-separated file
        var separator = header.Count(c => c == ';') >= header.Count(c => c == ',') ? ';' : ',';
        // The BOM is stripped so a file saved with one still finds its first column by name.
        var columns = Split(header, separator).Select(c => c.Trim().TrimStart('\uFEFF')).ToList();

        // Names are compared ignoring case; a missing column gives -1, which Cell turns into an
        // empty value.
        int Column(string name) => columns.FindIndex(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase));

        void Collect(Dictionary<string, SortedSet<string>> into, string key, string value)
        {
            // Ordinal sorted sets drop repeated values and give the same joined order however the
            // rows are ordered.
            if (!into.TryGetValue(key, out var set)) into[key] = set = new SortedSet<string>(StringComparer.Ordinal);
            set.Add(value);
        }

        var logicalId = Column("Entity_LogicalId");
        var nameAlias = Column("NameAlias_WholeName");
        var subjectType = Column("Entity_SubjectType");
        var subjectTypeCode = Column("Entity_SubjectType_ClassificationCode");
        var birthDate = Column("BirthDate_BirthDate");
        var birthYear = Column("BirthDate_Year");
        var programme = Column("Entity_Regulation_Programme");
        var citizenship = Column("Citizenship_CountryIso2Code");
        var address = Column("Address_CountryIso2Code");
        // Only the id and name columns are required; every other column may be absent and then
        // simply adds nothing.
        if (logicalId < 0 || nameAlias < 0)
            throw new InvalidDataException("The file is not the EU consolidated sanctions list in CSV format 1.1 (no Entity_LogicalId or NameAlias_WholeName column).");

        // a name a list carries more than once (named twice with the same unique id,
        // or repeated in two decree articles) is one match, with all the data at one
        // place whichever of the repeated rows that data is read from
        var names = new Dictionary<(string LogicalId, string Name), SanctionsName>();
        var births = new Dictionary<string, SortedSet<string>>();
        var citizenships = new Dictionary<string, SortedSet<string>>();
        var countries = new Dictionary<string, SortedSet<string>>();
        // Set to true only, never back to false, so one row marking the entry a person is enough.
        var persons = new Dictionary<string, bool>();
        var programmes = new Dictionary<string, string>();
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            // An odd number of quotes means a quoted field runs on, so the next line belongs to this row.
            while (line.Count(c => c == '"') % 2 == 1 && reader.ReadLine() is { } next) line += "\n" + next;
            var cells = Split(line, separator);
            // A short row reads as empty past its last cell instead of failing on the index.
            string Cell(int i) => i < 0 || i >= cells.Count ? "" : cells[i].Trim();

            var id = Cell(logicalId);
            // Rows without a logical id cannot be tied to an entry and are skipped whole.
            if (id.Length == 0) continue;

            var type = (Cell(subjectTypeCode) + " " + Cell(subjectType)).ToLowerInvariant();
            // The code and the text are joined so either column can mark a person; "p" alone
            // matches a bare code.
            if (type.Contains("person") || type.Trim() == "p") persons[id] = true;
            var collection = Cell(programme);
            // The last non-empty programme read for an id wins.
            if (collection is { Length: > 0 }) programmes[id] = collection;

            // a full date of birth when the row has one, otherwise only the year
            var dateOfBirth = Cell(birthDate);
            if (dateOfBirth is { Length: > 0 }) Collect(births, id, dateOfBirth);
            else
            {
                var year = Cell(birthYear);
                // Only a plain four-digit year is kept; anything else in that column is dropped.
                if (year is { Length: 4 } && year.All(char.IsAsciiDigit)) Collect(births, id, year);
            }

            var citizenshipCountry = Country(Cell(citizenship));
            if (citizenshipCountry != null) Collect(citizenships, id, citizenshipCountry);
            var addressCountry = Country(Cell(address));
            if (addressCountry != null) Collect(countries, id, addressCountry);

            var name = Cell(nameAlias);
            // The first row of a name creates it; the data of later rows is filled in afterwards
            // from the per-id sets, so row order does not matter.
            if (name is { Length: > 0 }) names.TryAdd((id, name), new SanctionsName(id, name, false, null!, null!));
        }

        // An id with no birth dates or programme gets null here despite the non-null type, so
        // readers must check for null.
        return names.Values.Select(n => n with
        {
            IsPerson = persons.GetValueOrDefault(n.LogicalId),
            BirthDates = Join(births, n.LogicalId)!,
            Programme = programmes.GetValueOrDefault(n.LogicalId)!,
            Citizenships = Join(citizenships, n.LogicalId),
            Countries = Join(countries, n.LogicalId),
        }).ToList();
    }

    /// <summary>
    /// Only two ASCII letters count as a country code, so "gb" gives "GB" and an empty or longer
    /// value gives null.
    /// </summary>
    private static string? Country(string value) =>
        value.Length == 2 && char.IsAsciiLetter(value[0]) && char.IsAsciiLetter(value[1])
            ? value.ToUpperInvariant()
            : null;

    /// <summary>
    /// Values are joined with "|", e.g. {"1970", "1970-05-01"} gives "1970|1970-05-01"; a key never
    /// seen gives null, not an empty string.
    /// </summary>
    internal static string? Join(Dictionary<string, SortedSet<string>> from, string key) =>
        from.TryGetValue(key, out var values) ? string.Join("|", values) : null;

    /// <summary>
    /// RFC 4180: a field may be quoted, then a separator inside it is text and a "" is
    /// one quote; outside quotes every separator closes the field.
    /// </summary>
    private static List<string> Split(string line, char separator)
    {
        var result = new List<string>();
        var field = new System.Text.StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (quoted)
            {
                // A doubled quote inside a quoted field is one literal quote; the second one is
                // skipped.
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { field.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else field.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == separator) { result.Add(field.ToString()); field.Clear(); }
            else field.Append(c);
        }
        // The last field is always added, so an empty line gives one empty field and a trailing
        // separator an extra empty one.
        result.Add(field.ToString());
        return result;
    }
}
