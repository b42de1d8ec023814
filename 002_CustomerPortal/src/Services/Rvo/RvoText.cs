using CustomerPortal.Data;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Rvo;

/// <summary>
/// Turns an RVO scheme's stored data into something a person can read.
/// </summary>
public static class RvoText
{
    /// <summary>
    /// One stored match reason, in words. A reason that is not recognised is returned as stored.
    /// </summary>
    public static string Reason(string stored, IStringLocalizer L) => stored.Split('|') switch
    {
        ["sbi", var code, var group, ..] => L["SBI {0} → {1}", code, group],
        ["target", var group, ..] => L["target group: {0}", group],
        ["generic", ..] => L["for every sector"],
        ["score", var n, ..] => L["score {0}", n],
        ["broad", var n, ..] => L["scheme names {0} sectors (broad)", n],
        ["keyword", var word, ..] => L["activity word \"{0}\" in the scheme", word],
        ["employer", ..] => L["scheme about staff, company is an employer"],
        ["zzp", ..] => L["scheme names zzp, company is a zzp"],
        ["region", var p, ..] => L["province {0}", p],
        _ => stored,
    };

    /// <summary>The reasons behind a match, in words, in order.</summary>
    public static string Reasons(string stored, IStringLocalizer L) =>
        string.Join("; ", RvoMatching.Split(stored).Select(r => Reason(r, L)).Distinct());

    /// <summary>
    /// A scheme's status, and the dates that change it, in one short line.
    /// </summary>
    public static string? StatusLine(RvoScheme s, IStringLocalizer L)
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var parts = new List<string>();
        // A status that is only whitespace counts as no status.
        if (!string.IsNullOrWhiteSpace(s.Status)) parts.Add(L["Status: {0}", s.Status]);
        // Dates use the current culture, so month names follow the page's language, for example "1
        // Mar 2025" in English.
        if (s.OpensOn is { } o) parts.Add(L["open from {0}", o.ToString("d MMM yyyy", culture)]);
        if (s.ClosesOn is { } c) parts.Add(L["closes on {0}", c.ToString("d MMM yyyy", culture)]);
        // Returns null rather than an empty string when the scheme has no status and no dates, so
        // callers can leave the line out. With a status and a closing date only, the parts join as
        // "Status: … · closes on …".
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }
}
