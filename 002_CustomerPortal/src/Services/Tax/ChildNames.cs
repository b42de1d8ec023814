using System.Globalization;
using System.Text;

namespace CustomerPortal.Services.Tax;

/// <summary>
/// Herkent de naam van een kind in de tekst van een document. Uit de delen van de naam
/// worden de vormen opgebouwd waarin ze geschreven kan zijn: voluit, met roepnaam,
/// tussenvoegsel of initialen. Elke vorm krijgt een score, en regels of stukken tekst
/// worden op die vormen gescoord.
/// </summary>
public static class ChildNames
{
    /// <summary>De delen van een naam. Wat niet bekend is, blijft <see langword="null"/>.</summary>
    /// <param name="FirstName">De voornamen voluit.</param>
    /// <param name="CallName">De roepnaam, als die bekend is.</param>
    /// <param name="Initials">De initialen. Ontbreken ze, dan worden ze uit de voornamen afgeleid.</param>
    /// <param name="NamePrefix">Het tussenvoegsel, zoals van, van der of de.</param>
    public sealed record Names(string FirstName, string? CallName, string? Initials, string? NamePrefix, string LastName, string? DisplayName = null);

    /// <summary>Een vorm waarin de naam geschreven kan zijn, met de score die een vondst ervan oplevert.</summary>
    public sealed record Form(string Text, int Score);

    /// <summary>Tussenvoegsels die tussen de voornaam en de achternaam kunnen staan.</summary>
    private static readonly HashSet<string> Prefixes = new()
    {
        "van", "de", "der", "den", "het",
        "ter", "ten", "te", "in", "op", "'t",
        "la", "le", "du", "di", "da", "von",
        "zu", "vd", "v"
    };

    private static void AddForm(string s, int score, ref FormSet set)
    {
        s = Normalise(s);
        if (!s.Contains(' ')) return; // een enkel woord is niet te onderscheiden van een andere naam met dezelfde achternaam
        // When two steps produce the same normalised text, the form keeps the higher score, so a
        // weak initials form cannot overwrite a strong full-name form.
        if (!set.result.TryGetValue(s, out var prev) || prev < score) set.result[s] = score;
    }

    public static Names FromName(string name)
    {
        var s = (name ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A name of fewer than two words keeps its whole text as FirstName and gets an empty
        // LastName, so Forms returns no forms for it.
        if (s.Length < 2) return new ChildNames.Names(name ?? "", null, null, null, "", name);

        // Het eerste woord is de voornaam; de tussenvoegsels die daarop volgen vormen samen het voorvoegsel, de rest is de achternaam.
        var pos = 1;
        // The prefix loop stops before the final word, so LastName is never empty for a name of
        // two or more words. For example, "Jan van der Berg" gives prefix "van der" and last name
        // "Berg".
        var lastPos = new List<string>();
        while (pos < s.Length - 1 && Prefixes.Contains(s[pos].ToLowerInvariant())) lastPos.Add(s[pos++]);

        return new Names(s[0], null, null, lastPos.Count == 0 ? null : string.Join(' ', lastPos), string.Join(' ', s[pos..]), name);
    }

    /// <summary>
    /// Zet de tekst om naar kleine letters zonder diakrieten en vervangt alle tekens
    /// behalve letters, cijfers, apostrof en koppelteken door één spatie.
    /// </summary>
    public static string Normalise(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        var a = new StringBuilder();
        // FormD splits accented letters into a base letter and a combining mark. The loop then
        // drops the mark, so "é" becomes "e".
        var b = s.Normalize(NormalizationForm.FormD);
        for (var c = 0; c < b.Length; c++)
        {
            var d = b[c];
            if (Char.GetUnicodeCategory(d) == UnicodeCategory.NonSpacingMark) continue;
            a.Append(char.IsLetterOrDigit(d) || d == '\'' || d == '-' ? char.ToLowerInvariant(d) : ' ');
        }

        // Collapses runs of spaces so that Split(' ') in ScoreIn never produces empty words.
        return string.Join(' ', a.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>De vormen waarin we deze naam kunnen herkennen, aflopend op score.</summary>
    public static List<Form> Forms(Names n)
    {
        var set = new FormSet { result = new() };
        var last = Normalise(n.LastName);
        if (last.Length == 0) return [];
        var prefix = Normalise(n.NamePrefix);
        // Only initials may stand after the last name, as in "berg van j". That is why a reversed
        // "last prefix" order is allowed here but not in callForms.
        var lastForms = prefix.Length != 0 ? [prefix + " " + last, last + " " + prefix] : new[] { last };
        var callForms = prefix.Length != 0 ? [prefix + " " + last] : new[] { last };

        var first = Normalise(n.FirstName);
        var call = Normalise(n.CallName);
        var inip = new string(Normalise(n.Initials).Where(char.IsLetter).ToArray());
        // When no initials are given, they are taken from the first letter of each first name.
        if (inip.Length == 0) inip = new string(first.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => w[0]).ToArray());

        // De zwaarste vormen eerst: de voornamen voluit, de eerste voornaam en de roepnaam.
        foreach (var lf in callForms)
        {
            if (first.Length > 0) { AddForm(first + " " + lf, 20, ref set); AddForm(first.Split(' ')[0] + " " + lf, 15, ref set); }
            if (call.Length > 0) AddForm(call + " " + lf, 14, ref set);
        }

        // De naam zoals ze voluit op het document stond.
        AddForm(n.DisplayName ?? "", 13, ref set);

        // En initialen: die passen ook op naamgenoten met dezelfde achternaam, dus scoren
        // ze het laagst.
        var initialForms = new List<string>();
        // These are the initials, cut from the front and shortened step by step. The score is the
        // number of letters kept, so "jpm" gives "jpm" 3, "jp" 2 and "j" 1, always below the 13 to
        // 20 of the named forms.
        for (var i = inip.Length; i >= 1; i--) initialForms.Add(inip[..i]);
        // The first letter of the call name is added as an extra initial when it is not already
        // one of these, so a "j" from a call name still scores 1.
        if (call.Length > 0 && !initialForms.Contains(call[..1])) initialForms.Add(call[..1]);
        foreach (var ini in initialForms)
        {
            var spaced = string.Join(' ', ini.ToCharArray());
            foreach (var lf in callForms) { AddForm(spaced + " " + lf, ini.Length, ref set); AddForm(ini + " " + lf, ini.Length, ref set); }
            foreach (var pf in lastForms) { AddForm(pf + " " + spaced, ini.Length, ref set); AddForm(pf + " " + ini, ini.Length, ref set); }
        }

        // ScoreIn returns the first form that matches, so this order decides the result. The
        // highest score comes first, and among equal scores the longer text comes first, so the
        // more specific form wins.
        return set.result.Select(kv => new Form(kv.Key, kv.Value)).OrderByDescending(f => f.Score).ThenByDescending(f => f.Text.Length).ToList();
    }

    /// <summary>
    /// Welke vorm van deze naam <paramref name="written" /> is, op score; 0 als het
    /// geen herkenbare vorm is.
    /// </summary>
    public static int Score(string written, Names child)
    {
        var w = Normalise(written);
        // Forms is rebuilt on every call.
        return w.Length == 0 ? 0 : Forms(child).FirstOrDefault(f => f.Text == w)?.Score ?? 0;
    }

    /// <summary>Idem voor één regel: de regel telt als de naam er als reeks hele woorden in voorkomt.</summary>
    public static int ScoreInLine(string line, Names child) => ScoreIn(Normalise(line), Forms(child));

    private static int ScoreIn(string line, List<Form> forms)
    {
        if (line.Length == 0) return 0;
        var w = line.Split(' ');
        foreach (var form in forms)
        {
            var p = form.Text.Split(' ');
            for (var x = 0; x + p.Length <= w.Length; x++)
                if (p.SequenceEqual(w.Skip(x).Take(p.Length)))
                    // Staat er direct voor of na de vondst een losse letter, dan hoort die bij de initialen van een andere naam en telt de vondst niet.
                    if ((x <= 0 || w[x - 1].Length != 1) && (x + p.Length >= w.Length || w[x + p.Length].Length != 1)) return form.Score;
        }

        return 0;
    }

    /// <summary>Idem voor een hele tekst: de regel waarin één van de vormen het sterkst voorkomt, ingekort tot 120 tekens.</summary>
    public static (string Line, int score)? Near(string text, string? iban, Names child)
    {
        var scope = BusinessAccounts.Scope(text, iban);
        if (scope == null) return null;
        var forms = Forms(child);
        // Among lines with the same top score, the earliest line in scope wins, because
        // OrderByDescending keeps the original order for ties.
        var hit = scope.Select(l => (Line: l, score: ScoreIn(Normalise(l), forms))).Where(x => x.score > 0).OrderByDescending(x => x.score).FirstOrDefault();
        // With no hit, FirstOrDefault yields a default tuple with score 0, which maps to null.
        return hit.score <= 0 ? null : ((hit.Line.Length > 120 ? hit.Line[..120] : hit.Line), hit.score);
    }

    /// <summary>
    /// De kandidaat met de hoogste score boven nul. Bij gelijke hoogste scores:
    /// <see langword="null"/>.
    /// </summary>
    public static T? Best<T>(IEnumerable<T> candidates, Func<T, int> score) where T : class
    {
        var hit = candidates.Select(c => (c, score: score(c))).Where(x => x.score > 0).OrderByDescending(x => x.score).ToList();
        // A tie at the top score returns null rather than picking a candidate arbitrarily.
        return hit.Count == 0 || (hit.Count > 1 && hit[1].score == hit[0].score) ? null : hit[0].c;
    }

    private struct FormSet
    {
        public Dictionary<string, int> result;
    }
}

/// <summary>Bron van herkenning van hetzelfde document, al eerder geüpload.</summary>
public sealed record DuplicateCandidate(System.Guid RecognitionId, System.Guid UploadId, string FileName, DateTimeOffset UploadedAt, string Sha256, string DocumentType, int? DetectedYear, string? DetectedPeriod, IReadOnlyDictionary<string, string> Facts, int Priority = 0);
