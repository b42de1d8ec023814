using System.Text;
using System.Text.RegularExpressions;
namespace CustomerPortal.Services.Recognition;
/// <summary>A recognized word with its horizontal position within a layout (line) row.</summary>
public sealed record LayoutWord(string Text, double Left, double Right);
/// <summary>One row of the document; <see cref="Text"/> is the row's words joined by single spaces.</summary>
public sealed record LayoutLine(int Page, IReadOnlyList<LayoutWord> Words)
{
    /// <summary>
    /// Text is recomputed from Words and left out of JSON, so serialized lines carry only page and
    /// words.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Text => string.Join(" ", Words.Select(w => w.Text));
}
/// <summary>Builds <see cref="LayoutLine"/>s from a plain-text rendering (pdftotext -layout),
/// whose leading spaces keep columns aligned; tabs are expanded to 8-column stops.</summary>
public static class TextLayout
{
    public static List<LayoutLine> FromText(string text, int page = 0)
    {
        var lines = new List<LayoutLine>();
        // Removing every carriage return first makes CRLF and LF input split into the same rows.
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            var expanded = new StringBuilder();
            foreach (var ch in raw)
            {
                // A tab pads with at least one space up to the next multiple of 8, so "ab\tc" puts
                // "c" at column 8; a tab at column 8 advances to 16, never staying put.
                if (ch == '\t') do { expanded.Append(' '); } while (expanded.Length % 8 != 0);
                else expanded.Append(ch);
            }
            // Left and Right are character columns in the expanded row, Right exclusive, so "loon"
            // at column 4 spans 4 to 8; these let words be compared across rows by column.
            var words = Regex.Matches(expanded.ToString(), @"\S+")
                .Select(m => new LayoutWord(m.Value, m.Index, m.Index + m.Length))
                .ToList();
            // Blank or whitespace-only rows are dropped, so a line's index in the result is not
            // its row number in the text.
            if (words.Count > 0) lines.Add(new LayoutLine(page, words));
        }
        return lines;
    }
}
/// <summary>Label sets for the amounts on annual wage statements (Jaaropgaaf / Jaaropgave),
/// each ordered most specific first.
///
/// Only fiscal wage and wage tax are required.</summary>
public static class AmountLabels
{
    /// <summary>
    /// Within each list the first matching label is meant to win, so broad labels such as "loon" or
    /// "lh" sit last to avoid claiming rows a longer label names.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> AnnualStatement = new Dictionary<string, string[]>
    {
        ["fiscal-wage"] = ["fiscaal loon", "fiscaal jaarloon", "loonloonheffing", "loon-loonheffing", "loon voor de loonheffing", "loon voor loonheffing", "loon loonheffing",
                           "loon lb/ph", "loon lb/pvv", "loon lb", "loon lh", "belastbaar loon",
                           "loon (kolom 14)", "fiscaal loon (kolom 14)", "kolom 14",
                           "loon voor de loonbelasting", "loon"],
        ["wage-tax"] = ["cum.loonheffing", "cum. loonheffing", "cumulatieve loonheffing", "ingehouden loonheffing", "ingehouden lb/ph", "ingehouden lh", "ingehouden loonbelasting",
                        "loonheffing (kolom 15)", "kolom 15", "loonheffing", "lb/ph", "lh"],
        ["labour-credit"] = ["verrekende arbeidskorting", "toegepaste arbeidskorting", "arbeidskorting"],
        ["zvw-wage"] = ["loon zvw", "loon voor de zvw", "grondslag zvw", "bijdrageloon zvw", "loon (kolom 16)"],
        ["zvw-contribution"] = ["ingehouden bijdrage zvw", "inkomensafhankelijke bijdrage zvw", "bijdrage zvw"],
        ["zvw-employer"] = ["werkg.afdr.zvw", "werkg. afdr. zvw", "werkgeversheffing zvw", "werkgeversbijdrage zvw"],
        ["employee-insurance"] = ["afdrachtsv", "afdracht sv", "premies werkn.verzekeringen", "premies werknemersverzekeringen", "premie werknemersverzekeringen"],
    };

    public static readonly IReadOnlyList<string> AnnualRequired = [ "fiscal-wage", "wage-tax" ];
}
/// <summary>An amount found on a line: the monetary value and the index of the layout
/// line it was found on.</summary>
public sealed record FoundAmount(decimal Value, int Line);
