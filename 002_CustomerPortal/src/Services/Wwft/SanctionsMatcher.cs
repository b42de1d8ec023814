using System.Globalization;
using System.Linq;
using System.Text;
using CustomerPortal.Data;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// WWFT sanctions screening: decides whether a listed party carries the same name,
/// birthdate, nationality or country as the subject, and what each contributes.
/// </summary>
public static class SanctionsMatcher
{
    /// <summary>Listed parties at or above this score are reported.</summary>
    public const int Threshold = 87;

    /// <summary>Two words longer than four characters must be at least this alike.</summary>
    private const double WordFloor = 0.88;

    /// <summary>Penalty when the listed party's nationality differs from the subject's.</summary>
    public const int NationalityPenalty = 6;

    /// <summary>Penalty when the listed party's country differs from the subject's.</summary>
    public const int CountryPenalty = 4;

    /// <summary>A Dutch-registered company whose sanctions data names only foreign countries.</summary>
    public const int KvkForeignPenalty = 8;

    /// <summary>Birthdate given and matched.</summary>
    public const int BirthDateBonus = 6;

    /// <summary>Lowercase alphanumeric words separated by single spaces.</summary>
    public static string Normalize(string name)
    {
        string decomposed = (name ?? "").Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (char c in decomposed)
        {
            // After FormD an accented letter is its base letter plus a combining mark:
            // folded out, without turning "Müller" into "m ller", or "áá" into spaces.
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                continue;
            // Punctuation becomes a space, so "A.G." splits into the single letters that Tokens
            // then joins back together.
            sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
        }
        // ß has no combining mark to fold out, so it is spelled out here instead.
        return string.Join(' ', sb.ToString().Replace("ß", "ss")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    public static string[] Tokens(string normalized, bool company)
    {
        // Run each single-letter token into the one before it, for companies only:
        // A.G. A.C.G. Y U are single letters in every listing.
        string[] words = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (company)
        {
            var runs = new List<string>();
            bool inRun = false;
            foreach (string w in words)
            {
                bool single = w.Length == 1 && char.IsLetter(w[0]);
                // A run of single letters joins into one word, for example "a c g" becomes "acg".
                // A word longer than one letter ends the run.
                if (single && inRun) runs[^1] += w;
                else { runs.Add(w); inRun = single; }
            }
            words = runs.ToArray();
        }
        // A personal name drops surname particles (van, de, den) and single letters,
        // a company drops legal-form suffixes and filler words.
        return company
            ? words.Where(t => !CompanyStopWords.Contains(t)).ToArray()
            : words.Where(t => !PersonStopWords.Contains(t) && (t.Length > 1 || normalized.Length < 4)).ToArray();
    }

    // Character folding: ph=f, kh=h, ck=k, w=v, j/y=i, c/q=k, z=s.
    private static string Fold(string word)
    {
        var sb = new StringBuilder(word.Length);
        for (int i = 0; i < word.Length; i++)
        {
            char c = word[i], next = i + 1 < word.Length ? word[i + 1] : '\0';
            // These digraphs take two characters and give one, so i is advanced past the second
            // letter.
            if (c == 'p' && next == 'h' || c == 'k' && next == 'h' || c == 'c' && next == 'k')
            { sb.Append(c == 'p' ? 'f' : c == 'k' ? 'h' : 'k'); i++; continue; }
            sb.Append(c switch { 'w' => 'v', 'j' or 'y' => 'i', 'c' or 'q' => 'k', 'z' => 's', _ => c });
        }
        return sb.ToString();
    }

    public static double WordSimilarity(string a, string b)
    {
        if (a == b) return 1;
        bool sameFold = Fold(a) == Fold(b);
        // With four letters or fewer, one changed letter is too large a share of the word to count
        // as a spelling variant.
        if (a.Length <= 4 || b.Length <= 4)
            // Short words: two spellings fold the same way or they are two words.
            return sameFold ? 0.96 : 0;
        double sim = Similarity(a, b);
        // A pair that folds the same way scores at least 0.96, even when the letter comparison
        // scores it lower.
        if (sameFold) sim = Math.Max(sim, 0.96);
        // Below the floor a pair counts as no match at all, rather than as a weak one.
        return sim >= WordFloor ? sim : 0;
    }

    /// <summary>One-to-one word pairs, the most similar first.</summary>
    private static List<(int I, int J, double Sim)> Pairs(string[] q, string[] l)
    {
        var candidates = new List<(int I, int J, double Sim)>();
        for (int i = 0; i < q.Length; i++)
            for (int j = 0; j < l.Length; j++)
            {
                double sim = WordSimilarity(q[i], l[j]);
                if (sim > 0) candidates.Add((i, j, sim));
            }
        var used = new bool[q.Length];
        var usedL = new bool[l.Length];
        var picked = new List<(int, int, double)>();
        // Pairs are picked greedily from the most similar down, and ties go to the lower indices,
        // so the same input always gives the same pairing. Each word is used at most once on each
        // side.
        foreach (var (i, j, sim) in candidates.OrderByDescending(c => c.Sim).ThenBy(c => c.I).ThenBy(c => c.J))
            if (!used[i] && !usedL[j])
            {
                used[i] = usedL[j] = true;
                picked.Add((i, j, sim));
            }
        return picked;
    }

    public static int Score(string query, string listed, bool company) =>
        NameScore(Tokens(query, company), Tokens(listed, company), company, out _);

    /// <summary>
    /// Person: average word similarity, with a share for the letters covered; the
    /// shorter name must be matched in full. Company: weighted by the letters each
    /// matched word covers in the longer name.
    /// </summary>
    private static int NameScore(string[] q, string[] l, bool company, out List<(int, int, double)> pairs)
    {
        pairs = [];
        // An empty name on either side scores 0, and so does a name that is only stop words.
        if (q.Length == 0 || l.Length == 0) return 0;
        pairs = Pairs(q, l);
        if (pairs.Count == 0) return 0;
        double score;
        if (company)
        {
            // Coverage is counted against whichever name has more letters, so extra words on
            // either side lower the score.
            score = TotalLength(q) >= TotalLength(l)
                ? Coverage(q, p => p.I, pairs)
                : Coverage(l, p => p.J, pairs);
        }
        else
        {
            string[] small = q.Length <= l.Length ? q : l, big = q.Length <= l.Length ? l : q;
            // For a person, a one-word name never matches a name of two or more words, however
            // alike the single word is.
            if (small.Length == 1 && big.Length >= 2) return 0;
            // Every word of the shorter name must have a partner in the longer one, or the score
            // is 0.
            if (pairs.Count < small.Length) return 0;
            double forward = pairs.Average(p => p.Item3);
            double coverage = TotalLength(q) >= TotalLength(l)
                ? Coverage(q, p => p.I, pairs)
                : Coverage(l, p => p.J, pairs);
            // Word similarity weighs 85% and letter coverage 15%: all pairs at 1.0 with 80% of the
            // letters covered gives 0.85 + 0.12 = 0.97, or 97.
            score = 0.85 * forward + 0.15 * coverage;
        }
        // The result is clamped to [0,1] and rounded to a whole percentage.
        return (int)Math.Round(Math.Clamp(score, 0, 1) * 100);
    }

    /// <summary>Coverage-and-order (Jaro–Winkler-like) similarity in [0,1].</summary>
    public static double Similarity(string a, string b)
    {
        if (a == b) return 1;
        if (a.Length == 0 || b.Length == 0) return 0;
        // This is the distance within which a letter may still match: for lengths 6 and 8 it is 8
        // / 2 - 1 = 3 positions.
        int window = Math.Max(0, Math.Max(a.Length, b.Length) / 2 - 1);
        var usedA = new bool[a.Length];
        var usedB = new bool[b.Length];
        int matches = 0;
        for (int i = 0; i < a.Length; i++)
            for (int j = Math.Max(0, i - window); j < Math.Min(b.Length, i + window + 1); j++)
                if (!usedB[j] && a[i] == b[j]) { usedA[i] = usedB[j] = true; matches++; break; }
        if (matches == 0) return 0;
        int t = 0;
        for (int i = 0, j = 0; i < a.Length; i++)
        {
            if (!usedA[i]) continue;
            while (!usedB[j]) j++;
            if (a[i] != b[j]) t++;
            j++;
        }
        double m = matches;
        // t counts matched letters that are out of order, and each swap shows up twice, hence t /
        // 2.
        double jaro = (m / a.Length + m / b.Length + (m - t / 2.0) / m) / 3.0;
        int prefix = 0;
        while (prefix < Math.Min(4, Math.Min(a.Length, b.Length)) && a[prefix] == b[prefix]) prefix++;
        // Each shared leading letter, up to four, closes a further 10% of the gap to 1: with a
        // jaro of 0.9 and a shared prefix of 3, this gives 0.9 + 0.3 × 0.1 = 0.93.
        return jaro + prefix * 0.1 * (1 - jaro);
    }

    // --- Match with reasons (sanctions results and the evidence letter) ---

    public sealed class Prepared(WwftSanctionsEntry entry)
    {
        public WwftSanctionsEntry Entry { get; } = entry;
        public string[] Words { get; } = Tokens(entry.NormalizedName, company: !entry.IsPerson);
        public HashSet<string> Citizenships { get; } = Codes(entry.Citizenships);
        public HashSet<string> Countries { get; } = Codes(entry.Countries);

        /// <summary>
        /// Only two-letter codes are kept, and any other value in the list is ignored.
        /// </summary>
        private static HashSet<string> Codes(string value) =>
            (value ?? "").Split('|', ',', ' ').Select(c => c.Trim().ToUpperInvariant())
                .Where(c => c.Length == 2).ToHashSet(StringComparer.Ordinal);
    }

    public static List<Prepared> Prepare(IEnumerable<WwftSanctionsEntry> entries) =>
        entries.Select(e => new Prepared(e)).ToList();

    public static List<SanctionsMatch> Match(string name, bool isPerson, DateOnly? birthDate,
        IEnumerable<WwftSanctionsEntry> entries)
    {
        return Match(new SanctionsSubject(name, isPerson, birthDate, null, null, false), Prepare(entries));
    }

    public static List<SanctionsMatch> Match(SanctionsSubject subject, IEnumerable<WwftSanctionsEntry> entries)
        => Match(subject, Prepare(entries));

    /// <summary>Every listed party scoring at least the threshold against the subject, with the reasons — best per listed party.</summary>
    public static List<SanctionsMatch> Match(SanctionsSubject subject, IReadOnlyList<Prepared> entries)
    {
        bool company = !subject.IsPerson;
        string[] words = Tokens(Normalize(subject.Name), company);
        if (words.Length == 0) return [];
        var nationalities = (subject.Nationalities ?? [])
            .Select(n => n.Trim().ToUpperInvariant()).Where(n => n.Length == 2).ToHashSet(StringComparer.Ordinal);
        // A country that is not two letters after trimming counts as no country given.
        string? country = subject.Country?.Trim().ToUpperInvariant() is { Length: 2 } c ? c : null;

        var matched = new List<SanctionsMatch>();
        foreach (var prepared in entries)
        {
            var entry = prepared.Entry;
            // A person is never compared with a company, nor a company with a person.
            if (entry.IsPerson != subject.IsPerson) continue;

            int raw = NameScore(words, prepared.Words, company, out var pairs);
            int score = raw;
            // The birthdate bonus is the only thing that can raise a score, and it adds at most 6,
            // so a raw name score below 81 (87 - 6) can never reach the threshold and is skipped
            // before any reasons are built.
            if (score < Threshold - 6) continue;

            var reasons = new List<SanctionsReason>
            {
                new("words", [string.Join(", ", pairs.OrderBy(p => p.Item1).Select(p =>
                    words[p.Item1] == prepared.Words[p.Item2] ? words[p.Item1] : words[p.Item1] + " ≈ " + prepared.Words[p.Item2]))]),
            };
            // Words left unpaired on either side are reported, listed words first.
            var extra = prepared.Words.Where((_, j) => pairs.All(p => p.Item2 != j))
                .Concat(words.Where((_, i) => pairs.All(p => p.Item1 != i))).ToList();
            if (extra.Count > 0) reasons.Add(new("other-words", [string.Join(", ", extra)]));

            if (subject.IsPerson)
            {
                var birth = CompareBirthDate(subject.BirthDate, entry.BirthDates);
                // A null result means a birthdate was given on both sides and no listed date
                // agrees, so the listed party is dropped whatever its name score.
                if (birth is null) continue;              // a birthdate was given and does not match: not this person
                if (birth.Code == "born-same") score += BirthDateBonus;
                reasons.Add(birth);
                if (prepared.Citizenships.Count > 0 && nationalities.Count > 0)
                {
                    if (prepared.Citizenships.Overlaps(nationalities))
                        reasons.Add(new("nationality-same", [string.Join(", ", prepared.Citizenships.Intersect(nationalities).Order())]));
                    else
                    {
                        score -= NationalityPenalty;
                        reasons.Add(new("nationality-other", [string.Join(", ", prepared.Citizenships.Order()), string.Join(", ", nationalities.Order())]));
                    }
                }
                if (prepared.Countries.Count > 0 && country is not null)
                    AddCountry(prepared, country, reasons, ref score);
            }
            else
            {
                // A Dutch-registered company against a listing that names only
                // foreign countries.
                if (prepared.Countries.Count > 0 &&
                    subject.DutchRegistered && !prepared.Countries.Contains("NL"))
                {
                    // The else below means a company that takes this penalty is not also checked
                    // on its country.
                    score -= KvkForeignPenalty;
                    reasons.Add(new("kvk-foreign", [string.Join(", ", prepared.Countries.Order())]));
                }
                else if (prepared.Countries.Count > 0 && country is not null)
                    AddCountry(prepared, country, reasons, ref score);
            }
            // Penalties can push a score below 0 and the bonus above 100, so it is clamped before
            // the threshold test.
            score = Math.Clamp(score, 0, 100);
            if (score >= Threshold)
                matched.Add(new(entry, score, reasons));
        }
        // One listed party can appear as several entries sharing a LogicalId; only its
        // highest-scoring entry is kept, and the results come out best first.
        return matched
            .GroupBy(m => m.Entry.LogicalId)
            .Select(g => g.MaxBy(m => m.Score)!)
            .OrderByDescending(m => m.Score)
            .ToList();
    }

    /// <summary>Same rule as the nationality, with the country penalty.</summary>
    private static void AddCountry(Prepared prepared, string country, List<SanctionsReason> reasons, ref int score)
    {
        if (prepared.Countries.Contains(country))
            reasons.Add(new("country-same", [country]));
        else
        {
            score -= CountryPenalty;
            reasons.Add(new("country-other", [string.Join(", ", prepared.Countries.Order()), country]));
        }
    }

    /// <summary>
    /// What the listing's date of birth says: the year is what nearly every listing
    /// carries, the day and month are what only some do. Day and month swapped is a
    /// credible reason, a different year is what birthdate allows people to rule out.
    /// </summary>
    public static SanctionsReason? CompareBirthDate(DateOnly? born, string? listed)
    {
        // Only entries that start with four digits are read as dates.
        var dates = (listed ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(d => d.Length >= 4 && d[..4].All(char.IsAsciiDigit)).ToList();
        // When either side has no usable date there is nothing to rule out, so the entry stays in
        // without a bonus.
        if (!born.HasValue || dates.Count == 0) return new("born-unknown", []);
        var d = born.Value;
        string full = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), year = d.Year.ToString("0000", CultureInfo.InvariantCulture);
        if (dates.Contains(full)) return new("born-same", [full]);
        foreach (string listed2 in dates)
        {
            // Partial dates such as "1962-03" or "1962-00-00" fail to parse and fall through to
            // the year check.
            if (DateOnly.TryParseExact(listed2, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var l))
            {
                // Day and month swapped: born 1962-03-07 against a listing of 1962-07-03.
                if (l.Year == d.Year && l.Month == d.Day && l.Day == d.Month)
                    return new("born-swapped", [listed2]);
            }
            else if (listed2[..4] == year && (listed2.Length == 4 || listed2.EndsWith("-00-00", StringComparison.Ordinal) ||
                                              ((listed2.Length == 7 || listed2.Length == 10 && listed2.EndsWith("-00", StringComparison.Ordinal)) &&
                                               listed2[5..7] == d.Month.ToString("00", CultureInfo.InvariantCulture))))
                // The year, or the year tagged with the month: the same person is
                // often on one list by birth month ("1962-03") and on the next by
                // birth year ("1962"). Two different months do not agree.
                return new("born-year", [listed2[..4]]);
        }
        // Every listed date has a different year or month, so this is not the person.
        return null;
    }

    /// <summary>Dutch and EU/legal-form suffixes and filler words company names carry; they carry no identity.</summary>
    private static readonly HashSet<string> CompanyStopWords = new(
    [
        "bv", "nv", "vof", "cv", "ltd", "llc", "llp", "lp", "limited", "inc",
        "incorporated", "gmbh", "mbh", "kg", "ohg", "ag", "ug", "ev", "sa", "sas",
        "sarl", "srl", "spa", "sl", "sau", "plc", "co", "company", "corp",
        "corporation", "pte", "pty", "bhd", "sdn", "kft", "sro", "doo", "ad",
        "eood", "ooo", "zao", "oao", "pao", "jsc", "ojsc", "pjsc", "cjsc", "fze",
        "fzco", "fzc", "fzllc", "dmcc", "ab", "oy", "as", "aps", "bvba", "cvba",
        "scs", "eurl", "ua", "ba", "cooperatie", "cooperative", "vereniging",
        "stichting", "stak", "administratiekantoor", "administratie", "holding",
        "holdings", "beheer", "management", "groep", "group", "participaties",
        "participatie", "international", "nederland", "netherlands", "en", "and",
        "of", "the", "van", "de", "der", "den", "het", "te", "ter", "ten",
    ]);

    internal static int TotalLength(string[] words) => words.Sum(w => w.Length);
    internal static double Coverage(string[] words, Func<(int I, int J, double Sim), int> index, List<(int, int, double)> found) =>
        found.Sum(p => p.Item3 * words[index(p)].Length) / TotalLength(words);

    // Surname particles a personal name drops.
    private static readonly HashSet<string> PersonStopWords = new(
        ["van", "de", "der", "den", "het", "te", "ter", "ten", "von", "zu", "vom"]);
}
