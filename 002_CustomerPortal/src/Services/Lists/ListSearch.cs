using System.Text;

namespace CustomerPortal.Services.Lists;

/// <summary>The search box and the page size on a reference list: one rule for all of them.</summary>
public static class ListSearch
{
    public const int PageSize = 50;
    /// <summary>
    /// A multiple of PageSize, so rounding up never passes it. Limit(120) is 150, Limit(null) or
    /// Limit(30) is 50, and Limit(5000) is 1000.
    /// </summary>
    public const int MaxLimit = 1000;

    /// <summary>The limit to ask for: <paramref name="requested"/> rounded up to a whole page, never less than one page and never more than the most a page is asked for (<see cref="MaxLimit"/>).</summary>
    public static int Limit(int? requested) => requested is > PageSize
        ? Math.Min((requested.Value + PageSize - 1) / PageSize * PageSize, MaxLimit)
        : PageSize;

    /// <summary>"cafe" and "café" search together: accents dropped, lower case.</summary>
    public static string Fold(string? text)
    {
        // Null and empty both fold to "".
        if (string.IsNullOrEmpty(text)) return "";
        var decomposed = text.Normalize(NormalizationForm.FormD);
        var stripped = new StringBuilder(decomposed.Length);

        foreach (var c in decomposed)                                          // decomposed: "É" is "E" plus a combining accent to drop
            if (char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                stripped.Append(char.ToLowerInvariant(c));

        // Recomposing leaves the result in the same normal form as other FormC text.
        return stripped.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>The pattern for a LIKE against a folded column; the backslash before % and _ is the ESCAPE character.</summary>
    public static string Pattern(string search) => "%" + Fold(search.Trim()).Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
}

/// <summary>The state under a limited list: how many are shown against how many there are, and what the next page up would be.</summary>
/// <remarks>One shape on every list, so the bar under a list reads the same whichever it is.</remarks>
public sealed record ListWindow(int Shown, int Total, int Limit)
{
    /// <summary>
    /// At the ceiling this is false even with rows left: Shown 1000, Total 1500, Limit 1000 gives
    /// no "Show more".
    /// </summary>
    public bool HasMore => Total > Shown && Limit < ListSearch.MaxLimit;

    /// <summary>Rows are left out, also past the ceiling where "Show more" is gone but the count still says "Showing X of Y".</summary>
    public bool Cut => Total > Shown;

    /// <summary>
    /// 950 steps to 1000, and 1000 stays at 1000.
    /// </summary>
    public int NextLimit => Math.Min(Limit + ListSearch.PageSize, ListSearch.MaxLimit);
}
