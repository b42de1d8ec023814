using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace CustomerPortal.Services.Tax;

/// <summary>
/// A person who is mentioned somewhere on a piece of paper, and how.
/// </summary>
public sealed record StatementNameMatch(Guid PersonId, bool Full);

/// <summary>
/// What to do with the matches: the suggestion that is shown (or <see cref="None"/>), and the one that may be
/// applied without a click.
/// </summary>
public sealed record StatementDecision(Guid? Suggested, Guid? Auto, string? Reason)
{
    /// <summary>Nobody was mentioned, or more than one person could not be told apart.</summary>
    public static readonly StatementDecision None = new(null, null, null);
}

/// <summary>
/// Recognises registered persons on statements by the names printed on them.
/// </summary>
public static partial class StatementNames
{
    /// <summary>
    /// The persons mentioned in the text, each once, with whether the mention was a full one.
    /// </summary>
    public static List<StatementNameMatch> Find(
        string? text,
        IEnumerable<(Guid PersonId, CustomerPortal.Data.Person P)> persons)
    {
        // Empty or blank text yields no matches, so Decide returns None.
        if (string.IsNullOrWhiteSpace(text))
            return [];

        // A newline separates lines, so a match never spans two. Everything else is whitespace — a
        // non-breaking space in a PDF separates words just as well as an ordinary one.
        var lines = Fold(text).Split('\n')
            .Select(l => Spaces().Replace(l, " ").Trim()).Where(l => l.Length > 0).ToList();

        var matches = new List<StatementNameMatch>();
        foreach (var (id, p) in persons)
        {
            // Because of this check, the result holds each person id at most once, in the order
            // first seen.
            if (matches.Any(r => r.PersonId == id))
                continue; // the same person listed twice is matched once

            int strength = Best(lines, p);
            if (strength > 0)
                matches.Add(new StatementNameMatch(id, strength == 2));
        }

        return matches;
    }

    /// <summary>
    /// Picks the one person the matches point to. It is applied without a click only when that person is the
    /// sole match and the birth date, the employer's remembered person or a unique surname confirms it.
    /// </summary>
    public static StatementDecision Decide(IReadOnlyList<StatementNameMatch> matches,
        IReadOnlyDictionary<Guid, CustomerPortal.Data.Person> persons, DateOnly? born,
        IReadOnlySet<Guid> rememberedForEmployer)
    {
        // A known birth date that differs rules a person out; an unknown one does not.
        var found = matches.Where(m =>
            persons.ContainsKey(m.PersonId)
            && (born == null || persons[m.PersonId].DateOfBirth == null || persons[m.PersonId].DateOfBirth == born)).ToList();

        // A full mention outweighs mentions by initials only.
        var candidates = found.Where(m => m.Full).ToList();
        // Initials-only matches count only when nobody is mentioned in full.
        var chosen = candidates.Count > 0 ? candidates : found;
        // Zero candidates, or several equally strong ones, give no suggestion at all.
        if (chosen.Count != 1)
            return StatementDecision.None;

        var m = chosen[0];
        var p = persons[m.PersonId];

        string? reason = null;
        // Automatic assignment needs this person to be the only match left after the birth-date
        // filter. A single full mention beside other initials-only matches is still suggested, but
        // never applied.
        if (found.Count == 1)
        {
            if (born != null && p.DateOfBirth == born)
                reason = "birth-date";
            else if (rememberedForEmployer.Contains(m.PersonId))
                reason = "employer";
            else if (m.Full && persons.Values.Count(x => SameLastName(x, p)) == 1)
                reason = "surname";
        }

        // Suggested is set whenever one person was chosen. Auto is set only when a reason was
        // found, so a suggestion can stand without being applied.
        return new StatementDecision(m.PersonId, reason != null ? m.PersonId : (Guid?)null, reason);
    }

    private static bool SameLastName(CustomerPortal.Data.Person a, CustomerPortal.Data.Person b) =>
        string.Equals(Fold(a.LastName ?? "").Trim(), Fold(b.LastName ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>The person's initials as lower-case letters, taken from the initials or else from the first names.</summary>
    public static string InitialsOf(CustomerPortal.Data.Person p)
    {
        // Initials are used only if they contain at least one letter. Otherwise the first names
        // are used.
        var initials = Fold(p.Initials ?? "").Trim();
        if (initials.Any(char.IsLetter))
            return LettersOf(initials);

        var firstName = Fold(p.FirstName ?? "").Trim();
        // A first name written with periods, such as "J.P.", is read as initials.
        if (firstName.Contains('.'))
            return LettersOf(firstName);

        // "Jan Peter" gives "jp". Words that do not start with a letter are skipped.
        return string.Concat(firstName.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => char.IsLetter(w[0])).Select(w => char.ToLowerInvariant(w[0])));
    }

    /// <summary>Strongest mention of the name: 2 = a whole name, 1 = initials that partly agree.</summary>
    private static int Best(List<string> lines, CustomerPortal.Data.Person p)
    {
        // The surname is what has to be on the paper.
        var last = Fold(p.LastName ?? "").Trim();
        // Surnames with fewer than two letters are never searched for.
        if (last.Count(char.IsLetter) < 2)
            return 0;

        string pre = Fold(p.NamePrefix ?? "").Trim();
        // An optional name prefix may precede the surname. The surname must not touch other
        // letters on either side.
        var top = new Regex(@"(?<![\p{L}])(?:" + (pre.Length > 0 ? Words(pre) + @"\s+" : "") + ")?" + Words(last) + @"(?![\p{L}])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        string initials = InitialsOf(p);

        var firstWords = Fold(p.FirstName ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Count(char.IsLetter) >= 2 && !w.Contains('.')).ToList();
        // First name right before the surname, or after it behind a comma.
        var alternatives = new List<string>();
        if (firstWords.Count > 0)
        {
            alternatives.Add(string.Join(@"\s+", firstWords.Select(Regex.Escape)));
            // The first given name alone also counts, so "Jan Jansen" matches a person registered
            // as "Jan Peter".
            alternatives.Add(Regex.Escape(firstWords[0]));
        }
        string callName = Fold(p.CallName ?? "").Trim();
        if (callName.Count(char.IsLetter) >= 2)
            alternatives.Add(Words(callName));

        string? forename = alternatives.Count == 0 ? null : "(?:" + string.Join('|', alternatives.Distinct()) + ")";
        var rightOfInitials = forename == null ? null : new Regex(@"(?<![\p{L}])" + forename + @"\s+$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        var leftOfInitials = forename == null ? null : new Regex(@"^\s*,\s*" + forename + @"(?![\p{L}])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        var whole = Fold(p.DisplayName ?? "").Trim();
        var over = whole.Contains(' ')
            ? new Regex(@"(?<![\p{L}.])" + Words(whole) + @"(?![\p{L}])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
            : null;

        int best = 0;
        foreach (var line in lines)
        {
            // A whole display name is decisive at once. The lookbehind rejects a preceding letter
            // or period, so it does not match inside a longer word or right after an initial.
            if (over?.IsMatch(line) == true)
                return 2;

            foreach (Match m in top.Matches(line))
            {
                var before = line[..m.Index];
                var after = line[(m.Index + m.Length)..];
                // A forename directly before the surname, or after it behind a comma, is a full
                // mention. "Jan Jansen" and "Jansen, Jan" both give 2.
                if (rightOfInitials?.IsMatch(before) == true || leftOfInitials?.IsMatch(after) == true)
                    return 2;

                string? antecedent;
                var initialsBefore = InitialsBefore().Match(before);
                if (initialsBefore.Success)
                    antecedent = initialsBefore.Groups["i"].Value;
                else
                {
                    var initialsAfter = InitialsAfter().Match(after);
                    // Letters after a surname that spell a legal form, such as "B.V." in a company
                    // name, are not taken as the person's initials.
                    antecedent = initialsAfter.Success && !LegalForm().IsMatch(initialsAfter.Groups["i"].Value)
                        ? initialsAfter.Groups["i"].Value
                        : null;
                }

                // Without written initials on the paper, or without known initials for the person,
                // the mention cannot be scored.
                if (antecedent == null || initials.Length == 0)
                    continue;

                var letters2 = LettersOf(antecedent);
                // Exact agreement is a full mention. Partial agreement ranks lower: with initials
                // "jp", "J." gives 1, and "J.P.K." also gives 1.
                if (letters2 == initials) return 2;
                if (letters2.Length > 0
                    && (initials.StartsWith(letters2, StringComparison.Ordinal) || letters2.StartsWith(initials, StringComparison.Ordinal)))
                    best = 1;
            }
        }

        return best;
    }

    /// <summary>
    /// The letters of written initials, lower case; with periods present a digraph initial (Th., Ch., Ph., IJ.)
    /// counts as one letter.
    /// </summary>
    private static string LettersOf(string initials)
    {
        // "Th. J." gives "tj". Without periods, "TH" stays two letters, "th".
        var source = initials.Contains('.')
            ? Digraph().Replace(initials, d => d.Value[..1])
            : initials;

        return string.Concat(source.Where(char.IsLetter).Select(char.ToLowerInvariant));
    }

    private static string Words(string name) =>
        string.Join(@"\s+", name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => Regex.Escape(w).Replace("-", @"\s*-\s*")));

    /// <summary>The text without diacritics.</summary>
    public static string Fold(string text)
    {
        var decomposed = text.Normalize(NormalizationForm.FormD);
        var folded = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                folded.Append(c);
        }

        // Recomposing keeps the remaining characters in their usual single form, so later
        // comparisons see the same code points.
        return folded.ToString().Normalize(NormalizationForm.FormC);
    }

    [GeneratedRegex(@"(?<![\p{L}.])(?<i>(?:(?:Th|Ch|Ph|IJ|Ij|\p{L})\.\s?)+(?:\p{Lu}(?![\p{L}.]))?|\p{Lu}(?:\s\p{Lu}){1,3}|\p{Lu}{1,4})\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex InitialsBefore();

    [GeneratedRegex(@"^\s*,?\s*(?<i>(?:(?:Th|Ch|Ph|IJ|Ij|\p{L})\.\s?)+(?:\p{Lu}(?![\p{L}.]))?|\p{Lu}(?:\s\p{Lu}){1,3}|\p{Lu}{1,4})(?![\p{L}])(?!\.?\s?\p{L}\.)", RegexOptions.CultureInvariant)]
    private static partial Regex InitialsAfter();

    [GeneratedRegex(@"^(?:B\.?\s?V\.?|N\.?\s?V\.?|V\.?\s?O\.?\s?F\.?|C\.?\s?V\.?|BV|NV|VOF|CV)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LegalForm();

    [GeneratedRegex("Th|Ch|Ph|IJ|Ij", RegexOptions.CultureInvariant)]
    private static partial Regex Digraph();

    [GeneratedRegex("[ \\t\u00A0]+")]
    private static partial Regex Spaces();
}
