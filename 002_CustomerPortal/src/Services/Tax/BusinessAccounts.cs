using System.Text.RegularExpressions;

namespace CustomerPortal.Services.Tax;

/// <summary>
/// Tells a business account apart from a customer's private one.
/// <para>
/// A profit cannot be read out of a bank statement - the statement shows the
/// <i>turnover</i>, not what was earned. So we do not compute it; we only
/// <i>suggest</i> the account.
/// </para>
/// </summary>
public static partial class BusinessAccounts
{
    [GeneratedRegex(@"\bzakelijke?\b|\bbedrijfsrekening\b|\bBusiness\s?Bank\b|\bondernemersrekening\b|\bzakelijk\s+(betalen|sparen|rekening)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Business();
    [GeneratedRegex(@"(\s|^)(B\.\s?V\.?|BV|V\.\s?O\.\s?F\.?|VOF|C\.\s?V\.?|N\.\s?V\.)(\s|$|,)|\bHolding\b", RegexOptions.CultureInvariant)]
    private static partial Regex LegalForm();
    [GeneratedRegex(@"\b(KvK|Kamer van Koophandel)[\s\-:.a-z]*\d{8}\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Kvk();
    // Anything shaped like an IBAN: country, check digits, groups of four.
    [GeneratedRegex(@"\b[A-Z]{2}\s?\d{2}(\s?[A-Z0-9]{4}){3,7}", RegexOptions.CultureInvariant)]
    private static partial Regex IbanLike();

    /// <summary>
    /// The line that says the account is a business account, or <c>null</c> if
    /// the statement does not say so. <paramref name="iban"/> narrows the
    /// statement to the account in question, so an account on the same pages is
    /// not read for another account's name. <paramref name="companyNames"/> is
    /// the last resort, after the wording, the legal form and the KvK number.
    /// </summary>
    public static string? Detect(string? text, string? iban = null,
        IEnumerable<string>? companyNames = null)
    {
        // Scope returns null for empty text, and also when several accounts are on the pages and
        // this IBAN is not among them; either way nothing is suggested.
        var lines = Scope(text, iban);
        if (lines is null) return null;

        // Names shorter than four characters are dropped, so a short name cannot match inside
        // ordinary words on nearly every line.
        var names = (companyNames ?? [])
            .Where(n => !string.IsNullOrWhiteSpace(n) && n.Trim().Length >= 4)
            .Select(n => n.Trim()).ToList();

        // The order is the strength of the evidence: explicit business wording wins over a legal
        // form, which wins over a KvK number, which wins over a company name. The first line that
        // matches the strongest test is returned, even if a weaker test matches earlier in the
        // text.
        var line = lines.FirstOrDefault(l => Business().IsMatch(l))
            ?? lines.FirstOrDefault(l => LegalForm().IsMatch(l))
            ?? lines.FirstOrDefault(l => Kvk().IsMatch(l))
            ?? lines.FirstOrDefault(l => names.Any(n => l.Contains(n, StringComparison.OrdinalIgnoreCase)));

        // The line is cut to 120 characters for display; a shorter line is returned whole.
        return line is { Length: > 120 } ? line[..120] : line;
    }

    /// <summary>
    /// The line in the account's neighbourhood that holds one of
    /// <paramref name="names"/> - only full names, with a space in them - so
    /// the customer can see who is meant to own the account.
    /// </summary>
    public static string? NameNear(string? text, string? iban, IEnumerable<string> names)
    {
        // A single word such as a first name would match too many lines, so only names with a
        // space count.
        var wanted = names.Where(n => !string.IsNullOrWhiteSpace(n) && n.Trim().Contains(' '))
            .Select(n => n.Trim()).ToList();
        if (wanted.Count == 0) return null;
        var lines = Scope(text, iban);
        if (lines is null) return null;

        var line = lines.FirstOrDefault(l => wanted.Any(n => l.Contains(n, StringComparison.OrdinalIgnoreCase)));
        // Same 120-character cut as in Detect.
        return line is { Length: > 120 } ? line[..120] : line;
    }

    /// <summary>
    /// The lines that belong to this account - the account's own block, not
    /// the whole pages. With more than one account on the pages, "all the
    /// lines in the statement" reads for one card what another card said.
    /// </summary>
    internal static List<string>? Scope(string? text, string? iban)
    {
        // Lines are split on '\n' only; a '\r' from Windows line ends is removed by the Trim, and
        // blank lines are dropped before counting.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        // Spaces are removed so "NL91 ABNA ..." and "NL91ABNA..." compare equal.
        var compact = iban?.Replace(" ", "");
        // One account on the pages is the whole document; only with several
        // is it narrowed to the account's own lines.
        if (compact is { Length: > 0 } && lines.Count(l => IbanLike().IsMatch(l)) > 1)
            return AroundAccount(lines, compact);
        return lines;
    }

    /// <summary>
    /// The lines within three of the account's own number, each given to the
    /// nearest account number - a nearest-neighbour split rather than a
    /// character window.
    /// </summary>
    internal static List<string>? AroundAccount(IReadOnlyList<string> lines, string compact)
    {
        // Scope already drops blank lines; this keeps AroundAccount correct when called with other
        // lists.
        var nonEmpty = lines.Where(l => l.Length > 0).ToList();
        // Only the first line holding the account number is the centre; a number repeated further
        // down the pages does not widen the block.
        var at = nonEmpty.FindIndex(l => l.Replace(" ", "").Contains(compact, StringComparison.OrdinalIgnoreCase));
        if (at < 0) return null;

        // Every other line that looks like an account number, except lines carrying this account's
        // own number, competes for the lines around it.
        var others = Enumerable.Range(0, nonEmpty.Count)
            .Where(i => IbanLike().IsMatch(nonEmpty[i])
                && !nonEmpty[i].Replace(" ", "").Contains(compact, StringComparison.OrdinalIgnoreCase))
            .ToList();

        var block = new List<string>();
        // The window is clipped to the list, so an account on the first or last line gets fewer
        // than seven lines.
        for (var i = Math.Max(0, at - 3); i <= Math.Min(nonEmpty.Count - 1, at + 3); i++)
        {
            // A line ties when another account is as near; the tie goes to an account after this
            // one, so a line between two numbers belongs to the one below it, as a heading
            // precedes its account. Example: accounts at 2 and 6, line 4 is distance 2 from both
            // and goes to the account at 6.
            var mine = Math.Abs(i - at);
            // Nearer another account - or as near and after this one - is
            // that account's line, not this one's.
            if (!others.Any(o => Math.Abs(i - o) < mine
                || Math.Abs(i - o) == mine && o > at))
                block.Add(nonEmpty[i]);
        }
        // The list always holds at least the account's own line, since distance 0 can never lose.
        return block;
    }
}
