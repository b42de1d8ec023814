using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace CustomerPortal.Services.Lists;

/// <summary>Alphabetical order for dropdowns and lookups, with the catch-all choices last.</summary>
public static partial class DisplayOrder
{
    /// <summary>Dutch collation, for when no UI language is set.</summary>
    private static readonly CultureInfo Dutch = CultureInfo.GetCultureInfo("nl-NL");

    /// <summary>
    /// Matched against the option's trimmed value, ignoring case.
    /// </summary>
    private static readonly HashSet<string> OtherValues = new(["other", "overig", "overige", "anders"], StringComparer.OrdinalIgnoreCase);

    /// <summary>Leading words that mark a catch-all choice whatever follows them.</summary>
    private static readonly HashSet<string> OtherWords = new(["overig", "overige"], StringComparer.Ordinal);

    /// <summary>Leading words that mark a catch-all choice only on their own or before punctuation:
    /// "Other (details below)" is one, "Other ways" is not.</summary>
    private static readonly HashSet<string> OtherWholeWords = new(["anders", "other", "others"], StringComparer.Ordinal);

    /// <summary>
    /// Matches "12. Text" and "3) Text". Whitespace must follow the mark, so "1.5 kg" keeps its
    /// number. Six digits at most keeps the parse within an int.
    /// </summary>
    [GeneratedRegex(@"^\s*(\d{1,6})[.)]\s+", RegexOptions.CultureInvariant)]
    private static partial Regex NumberPrefix();

    public static CultureInfo Culture(CultureInfo? culture = null)
    {
        var c = culture ?? CultureInfo.CurrentUICulture;
        // An empty culture name is the invariant culture.
        return string.IsNullOrEmpty(c.Name) ? Dutch : c;
    }

    /// <summary>Ignore case and accents, the way the rest of the search does.</summary>
    public static StringComparer Comparer(CultureInfo? culture = null) => StringComparer.Create(Culture(culture),
        CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);

    /// <summary>"1. Website" reads as "Website".</summary>
    public static string WithoutNumber(string text) => NumberPrefix().Replace(text ?? "", "").Trim();

    /// <summary>The number a line starts with; lines without one sort after the numbered ones.</summary>
    public static int? Number(string text)
    {
        var match = NumberPrefix().Match(text ?? "");
        return match.Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : null;
    }

    public static bool IsOther(string? value, string text)
    {
        // A catch-all value wins before the text is looked at.
        if (value != null && OtherValues.Contains(value.Trim())) return true;

        // Fold lowers case and drops accents, which is why the word sets can compare ordinally:
        // "Óther" folds to "other".
        var folded = ListSearch.Fold(WithoutNumber(text));
        // The leading word is the run of letters, so "Other:" gives "other".
        var end = 0;
        while (end < folded.Length && char.IsLetter(folded[end])) end++;

        var word = folded[..end];
        if (OtherWords.Contains(word)) return true;

        var rest = folded[end..].TrimStart();
        // "Other (details below)" leaves "(" and counts. "Other ways" leaves "w" and does not.
        // "Others" alone counts.
        return OtherWholeWords.Contains(word) && (rest.Length == 0 || !char.IsLetterOrDigit(rest[0]));
    }

    public static IEnumerable<T> Alphabetical<T>(this IEnumerable<T> items, Func<T, string> text, Func<T, string>? value = null, CultureInfo? culture = null)
    {
        var comparer = Comparer(culture);
        // Catch-alls go last, then text without its number. Equal text sorts by number, with
        // unnumbered lines last. The original position breaks any remaining tie.
        return items.Select((item, index) => (item, index, text: text(item)))
                    .OrderBy(x => IsOther(value?.Invoke(x.item), x.text) ? 1 : 0)
                    .ThenBy(x => WithoutNumber(x.text), comparer)
                    .ThenBy(x => Number(x.text) ?? int.MaxValue)
                    .ThenBy(x => x.index)
                    .Select(x => x.item);
    }

    /// <summary>SelectListItems alphabetical by Text, but empty values (the prompt) and the named ones stay together at the top in the order given.</summary>
    public static List<SelectListItem> Alphabetical(this IEnumerable<SelectListItem> items, params string[] keepFirst)
    {
        var list = items.ToList();
        // Kept items stay in the list's own order, not the order of keepFirst. Values compare
        // ordinally.
        var fixed_ = list.Where(i => string.IsNullOrEmpty(i.Value) || keepFirst.Contains(i.Value));

        // Groups kept together, in the order they first appear.
        var rest = list.Where(i => !(string.IsNullOrEmpty(i.Value) || keepFirst.Contains(i.Value)))
                       .GroupBy(i => i.Group)
                       .SelectMany(g => g.Alphabetical(i => i.Text, i => i.Value));

        // The prompt and kept items precede every group. Catch-alls go last within their own
        // group, not across the whole list.
        return fixed_.Concat(rest).ToList();
    }
}
