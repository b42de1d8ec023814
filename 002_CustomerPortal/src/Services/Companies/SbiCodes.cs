using System.Text.RegularExpressions;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// Swedish SBI industry codes: 2-6 digits, grouped in sections A-U.
///
/// The list in the app is free-entry: only the shape of a code is checked, and its section
/// follows from the first two digits.
/// </summary>
public static partial class SbiCodes
{
    public const int MaxDescriptionLength = 300;

    /// <summary>The sections, with the range of two-digit codes that belong to them.</summary>
    private static readonly (char Section, int From, int To, string Name)[] Sections =
    {
        ('A', 1, 3, "Agriculture, forestry and fishing"), ('B', 5, 9, "Mining and quarrying"),
        ('C', 10, 33, "Manufacturing"), ('D', 35, 35, "Energy supply"),
        ('E', 36, 39, "Water supply and waste management"), ('F', 41, 43, "Construction"),
        ('G', 45, 47, "Wholesale and retail trade"), ('H', 49, 53, "Transportation and storage"),
        ('I', 55, 56, "Accommodation and food service"), ('J', 58, 63, "Information and communication"),
        ('K', 64, 66, "Financial institutions"), ('L', 68, 68, "Renting, buying and selling of real estate"),
        ('M', 69, 75, "Consultancy, research and other specialised business services"),
        ('N', 77, 82, "Renting and leasing of tangible goods and other business support services"),
        ('O', 84, 84, "Public administration and services"), ('P', 85, 85, "Education"),
        ('Q', 86, 88, "Human health and social work activities"), ('R', 90, 93, "Culture, sports and recreation"),
        ('S', 94, 96, "Other service activities"), ('T', 97, 98, "Activities of households as employers"),
        ('U', 99, 99, "Extraterritorial organisations and bodies")
    };

    public static IEnumerable<string> SectionNames => Sections.Select(s => s.Name);

    /// <summary>Normalize to digits only ("62.010" → "62010"); null if not a code.</summary>
    public static string? Normalize(string? code)
    {
        // Blank or missing input is not a code; callers get null rather than an empty string.
        if (string.IsNullOrWhiteSpace(code)) return null;
        // Dots and spaces are only grouping, so "62.010" and "62 010" both become "62010" before
        // the shape check.
        var value = code.Trim().Replace(".", "").Replace(" ", "");
        return CodePattern().IsMatch(value) ? value : null;
    }

    public static bool IsValid(string? code) => Normalize(code) != null;

    /// <summary>The section by the first two digits ("62" → J).</summary>
    public static (char Letter, string Name)? Section(string code)
    {
        // Only the first two digits decide the section; a code that is too short or does not start
        // with digits has none.
        if (code.Length < 2 || !int.TryParse(code[..2], out var two)) return null;
        foreach (var s in Sections)
            if (two >= s.From && two <= s.To) return (s.Section, s.Name);
        // Two-digit values in the gaps between ranges, such as 04 or 34, belong to no section.
        return null;
    }

    /// <summary>
    /// Parse an SBI list from text. Entries are separated by ";", ",", "|" or line breaks, each
    /// like "62010 Computer programming". A piece without a digit continues the description of
    /// the entry before it; any other piece that is not an entry is returned as invalid.
    /// </summary>
    public static (List<SbiEntry> Entries, List<string> Invalid) ParseList(string? text)
    {
        var entries = new List<SbiEntry>();
        var invalid = new List<string>();
        if (string.IsNullOrWhiteSpace(text)) return (entries, invalid);

        // Empty and whitespace-only pieces are dropped, and each piece is trimmed, so "62010 ; ;
        // 6920" gives two pieces.
        foreach (var raw in text.Split(new[] { ';', ',', '\n', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The code part may hold dots and spaces but must start and end with a digit and be
            // followed by no digit, so "62.010 Programming" gives "62.010" and "Programming".
            var m = EntryPattern().Match(raw);
            if (m.Success)
            {
                // A code of 2-10 characters can still fail the 2-6 digit check after dots and
                // spaces are removed; it then falls through to the continuation or invalid
                // handling.
                var code = Normalize(m.Groups[1].Value);
                if (code != null)
                {
                    var description = m.Groups[2].Value.Trim(' ', '-', ':', '–', '\t');
                    // A code listed twice keeps its first description; the later duplicate is
                    // dropped silently rather than reported.
                    if (entries.All(e => e.Code != code))
                        entries.Add(new SbiEntry(code, description.Length == 0 ? null : Truncate(description), IsMain: false));
                    // A matched code is consumed even when it is a duplicate, so it never reaches
                    // the invalid list.
                    continue;
                }
            }

            // A description split by a comma, as in "Retail, food", is rejoined here; a piece with
            // a digit is never treated as continuation, and nothing can continue before the first
            // entry.
            if (entries.Count > 0 && !raw.Any(char.IsAsciiDigit))
            {
                var last = entries[^1];
                // The rejoined description is cut again, so repeated continuations never exceed
                // the maximum length.
                entries[^1] = last with { Description = Truncate(last.Description is null ? raw : last.Description + ", " + raw) };
            }
            else
            {
                invalid.Add(raw);
            }
        }

        return (entries, invalid);
    }

    /// <summary>
    /// Place the main industry first and flag it. With no matching <paramref name="mainCode"/>
    /// the entry already flagged as main is used, else the first one.
    /// </summary>
    public static List<SbiEntry> WithMain(IEnumerable<SbiEntry> entries, string? mainCode = null)
    {
        var list = entries.ToList();
        if (list.Count == 0) return list;
        // A main code that is not in the list is ignored rather than rejected.
        var main = mainCode is null ? -1 : list.FindIndex(e => e.Code == mainCode);
        if (main < 0) main = list.FindIndex(e => e.IsMain);
        if (main < 0) main = 0;

        // Exactly one entry ends up flagged; the ordering is stable, so the rest keep their input
        // order after the main one.
        return list.Select((e, i) => e with { IsMain = i == main }).OrderByDescending(e => e.IsMain).ToList();
    }

    /// <summary>For the audit log: the list on one plain line ("62010 Programming (*)").</summary>
    public static string Describe(IEnumerable<SbiEntry> entries)
        => string.Join("; ", entries.Select(e => e.Code
            + (e.Description is null ? "" : " " + e.Description)
            + (e.IsMain ? " (*)" : "")));

    /// <summary>
    /// This is a hard cut at 300 characters, with no word boundary and no ellipsis.
    /// </summary>
    private static string Truncate(string text) => text.Length <= MaxDescriptionLength ? text : text[..MaxDescriptionLength];

    [GeneratedRegex(@"^[0-9]{2,6}$")]
    private static partial Regex CodePattern();

    [GeneratedRegex(@"^([0-9][0-9. ]{0,8}[0-9])(?![0-9])(.*)$")]
    private static partial Regex EntryPattern();
}
