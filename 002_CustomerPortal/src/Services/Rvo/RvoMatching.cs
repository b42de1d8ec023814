using System.Globalization;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.LawWatch;

namespace CustomerPortal.Services.Rvo;

/// <summary>
/// Decides which RVO schemes are interesting for an <see cref="RvoCompany"/>. Pure, so the
/// configurable text format can be unit tested.
///
/// The sector and target variables use the notation the rest of Mijn RvO already speaks
/// (<see cref="ClientRules"/>):
///
///   A: Agrarische sector, Land- en tuinbouw
///   02: Bosbouw en hout(bewerkings)industrie
///   50: Maritiem, Watersector
///   MKB (ook zzp): all
///   Agrarisch ondernemer: sbi:A
///   Maatschappelijke organisatie: legalform:Foundation, legalform:Association
/// </summary>
public static class RvoMatching
{
    private static readonly string[] Months =
    [
        "januari", "februari", "maart", "april", "mei", "juni",
        "juli", "augustus", "september", "oktober", "november", "december",
    ];

    private static readonly Regex DeadlinePattern = new(
        @"(?:tot en met|t/m|tot|uiterlijk|voor|vóór|deadline|sluit op|sluiting op|aanvragen kan tot)" +
        @"\s+(?:\w+dag\s+)?(\d{1,2})\s+(januari|februari|maart|april|mei|juni|juli|augustus|september|oktober|november|december)" +
        @"\s+(\d{4})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Generic words that say nothing about a trade.</summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "overige", "andere", "anders", "niet", "elders", "genoemd", "ingedeeld", "algemene",
        "algemeen", "activiteiten", "diensten", "dienstverlening", "handel", "groothandel",
        "detailhandel", "productie", "vervaardiging", "winkels", "winkel", "verhuur",
        "exploitatie", "gespecialiseerd", "gespecialiseerde", "binnen", "buiten", "zonder",
        "eigen", "rekening", "derden", "bedrijven", "bedrijf", "ondernemingen", "onderneming",
        "nederland", "bijvoorbeeld", "waaronder", "gerelateerd", "gerelateerde", "advies",
    };

    private static readonly string[] EmployerWords = [" werknemer", " werknemers", " personeel",
        " medewerkers", " in dienst", " loonkosten", " scholing van"];

    private static readonly string[] ZzpWords = [" zzp", " zelfstandige", " zelfstandigen", " eenmanszaak"];

    /// <summary>
    /// What MijnRvO recommends out of the box.
    /// </summary>
    public const string DefaultSectorRules =
        "A: Agrarische sector, Land- en tuinbouw, Landbouw*, Tuinbouw*, Veehouderij\n" +
        "02: Bosbouw en hout(bewerkings)industrie\n" +
        "03: Visserij\n" +
        "B: Energiesector, Grondstoffen\n" +
        "C: Industrie, Maakindustrie\n" +
        "10: Agrifood, Voedingsmiddelenindustrie\n" +
        "11: Agrifood, Voedingsmiddelenindustrie\n" +
        "16: Bosbouw en hout(bewerkings)industrie\n" +
        "20: Chemie\n" +
        "21: Life sciences en gezondheid, Biotechnologie\n" +
        "26: High tech systemen en materialen\n" +
        "D: Energiesector\n" +
        "E: Watersector, Circulaire economie\n" +
        "F: Bouw en infrastructuur\n" +
        "G: Handel, Detailhandel\n" +
        "H: Vervoer en logistiek\n" +
        "50: Maritiem, Watersector\n" +
        "51: Luchtvaart\n" +
        "I: Toerisme en recreatie, Horeca\n" +
        "J: ICT, Creatieve industrie\n" +
        "K: Financiële dienstverlening\n" +
        "L: Vastgoed, Bouw en infrastructuur\n" +
        "M: Zakelijke dienstverlening\n" +
        "72: Onderzoek en innovatie, Biotechnologie\n" +
        "N: Zakelijke dienstverlening\n" +
        "O: Overheid\n" +
        "P: Onderwijs\n" +
        "Q: Zorg, Life sciences en gezondheid\n" +
        "R: Creatieve industrie, Cultuur, Sport en recreatie\n" +
        "S: Overige dienstverlening\n" +
        "T: Overige dienstverlening\n" +
        "U: Internationaal";

    public const string DefaultTargetRules =
        "MKB (ook zzp): all\n" +
        "Ondernemer: all\n" +
        "Agrarisch ondernemer: sbi:A\n" +
        "Maatschappelijke organisatie: legalform:Foundation, legalform:Association";

    /// <summary>A scheme listing more sectors than this is documented too broadly to score high on sector.</summary>
    public const int BroadSectorCount = 8;

    /// <summary>Builds the rules to score with.</summary>
    public static Rules From(RvoSettings settings, DateOnly? today = null) => new(
        ParseSectorRules(settings.SectorRules),
        ParseTargetRules(settings.TargetRules),
        ParseKeywords(settings.ExcludeKeywords),
        settings.IncludeClosed,
        settings.IncludeGeneric)
    {
        MinScore = Math.Clamp(settings.MinScore, 0, 100),
        MaxPerCompany = Math.Clamp(settings.MaxPerCompany, 0, 50),
        MaxAgeMonths = Math.Clamp(settings.MaxAgeMonths, 0, 240),
        Today = today,
    };

    /// <summary>One rule per non-empty line. Lines without <c>:</c> are reported, not invented meaning for.</summary>
    private static IEnumerable<(string Key, List<string> Values, string Line)> Lines(string? text, List<string>? problems)
    {
        foreach (var raw in (text ?? "").Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var colon = line.IndexOf(':');
            var values = colon > 0
                ? line[(colon + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
                : [];
            // A line with no key (colon at index 0 or none) or with no values is reported; passing
            // null for problems simply skips it.
            if (colon <= 0 || values.Count == 0) problems?.Add(line);
            else yield return (line[..colon].Trim(), values, line);
        }
    }

    /// <summary>A single letter is the SBI section; anything else must be 2–4 digits.</summary>
    public static bool IsSbiKey(string key) =>
        key.Length == 1 && key[0] >= 'A' && key[0] <= 'U' ||
        key.Length is >= 2 and <= 4 && key.All(char.IsAsciiDigit);

    public static List<SectorRule> ParseSectorRules(string? text, List<string>? problems = null)
    {
        var rules = new List<SectorRule>();
        foreach (var (key, values, line) in Lines(text, problems))
        {
            var folded = key.ToUpperInvariant();
            // The key is upper-cased before the check, so "a" is accepted as section A and is
            // stored in the same form Covers compares against.
            if (!IsSbiKey(folded)) problems?.Add(line);
            else rules.Add(new SectorRule(folded, values));
        }
        return rules;
    }

    public static List<TargetRule> ParseTargetRules(string? text, List<string>? problems = null)
    {
        var rules = new List<TargetRule>();
        foreach (var (key, values, line) in Lines(text, problems))
        {
            var alternatives = new List<ClientRules.Alternative>();
            var ok = true;
            foreach (var value in values)
            {
                var parts = value.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(p => p.ToLowerInvariant()).ToList();
                // One bad part rejects that alternative and reports the line, but the valid
                // alternatives on the same line are still kept.
                if (parts.Count == 0 || parts.Any(p => !IsCondition(p))) ok = false;
                else alternatives.Add(new ClientRules.Alternative(parts));
            }
            if (!ok) problems?.Add(line);
            // Values are matched as "+"-joined parts in lower case, so "SBI:A" is written as
            // "sbi:a" and IsCondition then upper-cases the code for the check.
            if (alternatives.Count > 0) rules.Add(new TargetRule(key, alternatives));
        }
        return rules;
    }

    private static bool IsCondition(string part) => part.StartsWith("sbi:", StringComparison.Ordinal)
        ? IsSbiKey(part[4..].ToUpperInvariant())
        : ClientRules.IsCondition(part);

    /// <summary>Comma or newline, folded like the scheme text, so "bio-energie" matches either way.</summary>
    public static List<string> ParseKeywords(string? text) => (text ?? "")
        .Replace("\r", "").Split(['\n', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Where(k => !k.StartsWith('#')).Select(LawTopics.Normalize).Where(k => k.Length > 0).Distinct().ToList();

    /// <summary>True when a rule's SBI code covers a company's: "A" covers every code in it.</summary>
    public static bool Covers(string key, string code) => key.Length == 1
        ? SbiCodes.Section(code)?.Letter == key[0]
        : code.StartsWith(key, StringComparison.Ordinal);

    /// <summary>A trailing "*" turns the comparison from exact to a prefix.</summary>
    private static bool NameMatches(string rule, string label)
    {
        var prefix = LawTopics.Normalize(rule.TrimEnd('*'));
        var folded = LawTopics.Normalize(label);
        // An empty rule, or a bare "*", never matches; without this, "*" would match every label
        // through StartsWith("").
        return prefix.Length > 0 && (rule.EndsWith('*') ? folded.StartsWith(prefix, StringComparison.Ordinal) : folded == prefix);
    }

    private static bool Holds(string part, RvoCompany company) => part.StartsWith("sbi:", StringComparison.Ordinal)
        ? company.SbiCodes.Any(c => Covers(part[4..].ToUpperInvariant(), c))
        : ClientRules.Check(part, company.Facts) is not null;

    /// <summary>Deadline dates found in a text, for the "open but closes within days" warnings.</summary>
    public static List<DateOnly> Deadlines(string? text)
    {
        var dates = new List<DateOnly>();
        foreach (Match match in DeadlinePattern.Matches(text ?? ""))
        {
            var month = Array.IndexOf(Months, match.Groups[2].Value.ToLowerInvariant()) + 1;
            // The year range and DaysInMonth check make sure new DateOnly cannot throw on text
            // such as "31 februari 2025"; Months is lowercase while the regex ignores case, hence
            // ToLowerInvariant.
            if (month > 0 && int.TryParse(match.Groups[1].Value, out var day) &&
                int.TryParse(match.Groups[3].Value, out var year) &&
                year is > 1990 and < 2200 && day >= 1 && day <= DateTime.DaysInMonth(year, month))
                dates.Add(new DateOnly(year, month, day));
        }
        return dates;
    }

    /// <summary>Why a scheme must not be presented, or null. <c>Today</c> is passed in; nothing reads the clock here.</summary>
    public static string? NotCurrent(RvoScheme scheme, Rules rules)
    {
        // The scheme's own status is the real test when there is one.
        if (!string.IsNullOrWhiteSpace(scheme.Status))
        {
            // When a status is present, it replaces the LooksClosed and intro-deadline checks;
            // only "open" and "soon" pass unless closed schemes are included.
            if (RvoOpenData.StatusKind(scheme.Status) is not ("open" or "soon") && !rules.IncludeClosed) return "status";
            if (rules.Today is { } openStatusToday && scheme.ClosesOn is { } openStatusClosed && openStatusClosed < openStatusToday && !rules.IncludeClosed) return "deadline";
            // Schemes limited to other countries are never offered, even with IncludeClosed.
            return Abroad(scheme);
        }
        // Each check returns the first reason found, so the order decides which reason is
        // reported.
        if (rules.Today is { } today && scheme.ClosesOn is { } closing && closing < today && !rules.IncludeClosed) return "deadline";
        if (scheme.LooksClosed && !rules.IncludeClosed) return "closed";
        if (rules.Today is { } checkedToday)
        {
            var dates = Deadlines(scheme.Intro);
            // The intro is called past only when its latest deadline has passed, so an older round
            // mentioned next to a later one does not close the scheme.
            if (dates.Count > 0 && dates.Max() < checkedToday && !rules.IncludeClosed) return "deadline";
            // Staleness needs Today, so tests that leave Today null never see "stale"; with the
            // default of 24, a change on 2020-03-05 becomes stale once today is after 2022-03-05.
            if (rules.MaxAgeMonths > 0 && scheme.ChangedAtRvo is { } changedAt &&
                DateOnly.FromDateTime(changedAt.UtcDateTime).AddMonths(rules.MaxAgeMonths) < checkedToday)
                return "stale";
        }
        return Abroad(scheme);
    }

    /// <summary>
    /// Schemes whose countries are listed but leave out the Netherlands.
    /// </summary>
    private static string? Abroad(RvoScheme scheme)
    {
        var countries = Split(scheme.Countries);
        // An empty country list means no restriction; the check is a substring match, so any entry
        // containing "Nederland" keeps the scheme.
        return countries.Count > 0 && !countries.Any(c => c.Contains("Nederland", StringComparison.OrdinalIgnoreCase)) ? "abroad" : null;
    }

    /// <summary>True when a scheme may be offered to a company at all: current and not excluded by keyword.</summary>
    public static bool Eligible(RvoScheme scheme, Rules rules)
    {
        if (NotCurrent(scheme, rules) is not null) return false;
        if (rules.Exclude.Count == 0) return true;
        // Keywords were folded with the same Normalize, and the padding lets a keyword that has
        // its own leading space match only at a word start.
        var text = " " + LawTopics.Normalize(scheme.Title + " " + scheme.Intro) + " ";
        return !rules.Exclude.Any(k => text.Contains(k, StringComparison.Ordinal));
    }

    /// <summary>The fold both trade sides are compared in; one copy of its punctuation set.</summary>
    public static string Words(string text) => Regex.Replace(LawTopics.Normalize(text), @"[^a-z0-9]+", " ").Trim();

    /// <summary>
    /// Distinct words of five letters or more from every SBI description, minus the stop words.
    /// </summary>
    public static List<string> TradeWords(IEnumerable<string> texts) => (texts ?? [])
        .SelectMany(t => Words(t).Split(' ', StringSplitOptions.RemoveEmptyEntries))
        .Where(w => w.Length >= 5 && !StopWords.Contains(w))
        .Distinct().ToList();

    /// <summary>Score plus the reasons of a match, for one scheme and one company (null when it does not match).</summary>
    public static (int Score, List<string> Reasons)? Score(RvoScheme scheme, RvoCompany company, Rules rules)
    {
        if (company.Facts.IsPrivate || !Eligible(scheme, rules)) return null;
        var sectors = Split(scheme.Sectors);
        var markers = sectors.Concat(Split(scheme.Tags)).ToList();
        var targets = Split(scheme.Targets);
        var reasons = new List<string>();
        var score = 0;

        if (sectors.Count > 0)
        {
            var sectorHit = false;
            foreach (var code in company.SbiCodes)
                foreach (var rule in rules.Sectors.Where(r => Covers(r.Key, code)))
                    foreach (var label in markers.Where(l => rule.Values.Any(v => NameMatches(v, l))))
                    {
                        // The reason shows only the two-digit division, so "0113" is reported as
                        // "01"; this can repeat the same reason, and Distinct removes the copy at
                        // the end.
                        reasons.Add(Reason("sbi", code.Length > 2 ? code[..2] : code, label));
                        sectorHit = true;
                    }
            // A scheme that lists sectors must hit at least one of the company's codes through a
            // rule, or it is dropped whatever else matches.
            if (!sectorHit) return null;
            // More than BroadSectorCount (8) sectors earns 10 points; 1–3 sectors earn 40 and 4–8
            // earn 25, so a narrowly aimed scheme on its own already reaches the default MinScore
            // of 40.
            if (sectors.Count > BroadSectorCount) { score += 10; reasons.Add(Reason("broad", sectors.Count.ToString(CultureInfo.InvariantCulture))); }
            else score += sectors.Count <= 3 ? 40 : 25;
        }
        if (targets.Count > 0)
        {
            var targetScore = -1;
            foreach (var rule in rules.Targets)
                if (targets.FirstOrDefault(t => NameMatches(rule.Target, t)) is { } named &&
                    rule.Alternatives.FirstOrDefault(a => a.Parts.All(p => Holds(p, company))) is { } alternative)
                {
                    reasons.Add(Reason("target", named));
                    // A target rule that matches only through "all" is worth 5, while a real
                    // condition such as sbi:A is worth 20; the best matching rule wins rather than
                    // the sum.
                    targetScore = Math.Max(targetScore, alternative.Parts.All(p => p == "all") ? 5 : 20);
                }
            // A scheme with targets that fits none of the configured target rules is dropped, even
            // after a sector hit.
            if (targetScore < 0) return null;
            score += targetScore;
        }
        if (sectors.Count == 0)
        {
            // Nothing to score the trade against, so generic schemes are an opt-in.
            if (targets.Count == 0 || !rules.IncludeGeneric) return null;
            reasons.Insert(0, Reason("generic"));
        }

        // Spaces are added at both ends so the " " + word searches below only match at a word
        // start; Tags and Subjects must not be null here because Replace is called on them
        // directly.
        var text = " " + Words(string.Join(' ', scheme.Title, scheme.Intro, scheme.Tags.Replace('\n', ' '), scheme.Subjects.Replace('\n', ' '))) + " ";
        var keywords = 0;
        foreach (var word in TradeWords(company.SbiTexts))
            if (keywords < 30 && text.Contains(" " + word, StringComparison.Ordinal)) { keywords += 10; reasons.Add(Reason("keyword", word)); }
        score += keywords;
        var employer = EmployerWords.Any(w => text.Contains(w, StringComparison.Ordinal));
        if (employer && company.Facts.IsEmployer) { score += 10; reasons.Add(Reason("employer")); }
        else if (employer && company.Facts.IsZzp) score -= 15;
        if (company.Facts.IsZzp && ZzpWords.Any(w => text.Contains(w, StringComparison.Ordinal)))
        { score += 10; reasons.Add(Reason("zzp")); }

        var places = RvoRegions.Named(text);
        if (places.Count > 0)
        {
            // A company without a province is neither rewarded nor dropped by region; with a
            // province, a scheme that names only other regions is dropped.
            if (company.Province is not { } province) { }
            else if (!places.Contains(province)) return null;
            else { score += 15; reasons.Add(Reason("region", province)); }
        }

        score = Math.Clamp(score, 0, 100);
        return (score, reasons.Distinct().ToList());
    }

    /// <summary>Reasons of a match in display order, or null when the score is below the threshold.</summary>
    public static List<string>? Match(RvoScheme scheme, RvoCompany company, Rules rules)
    {
        var result = Score(scheme, company, rules);
        // Score already ran the current and exclusion checks, so only MinScore is applied here;
        // the "score" reason goes first so ScoreOf can find it, and Reason writes the number with
        // the invariant culture so parsing stays symmetric.
        if (result is not var (score, parts) || score < rules.MinScore) return null;
        return [Reason("score", score.ToString(CultureInfo.InvariantCulture)), .. parts];
    }

    /// <summary>The score stored in a hit's reasons, for sorting stored hits; 0 when absent.</summary>
    public static int ScoreOf(string? reasons) => Split(reasons).FirstOrDefault(r => r.StartsWith("score|", StringComparison.Ordinal)) is { } part &&
        int.TryParse(part[6..], CultureInfo.InvariantCulture, out var score) ? score : 0;

    /// <summary>Every company scored against every eligible scheme. Pure, so the workflow can unit test it.</summary>
    public static Dictionary<Guid, List<RvoHit>> MatchAll(IEnumerable<RvoScheme> schemes, IReadOnlyList<RvoCompany> companies, Rules rules)
    {
        // Eligibility does not depend on the company, so it is checked once here instead of once
        // per pair; Score checks it again, which costs time but changes no result.
        var eligible = schemes.Where(s => Eligible(s, rules)).ToList();
        // Every eligible scheme gets a list, even if it stays empty, so the caller can tell
        // "matched nobody" apart from "not eligible"; a duplicate scheme Id makes ToDictionary
        // throw.
        var hits = eligible.ToDictionary(s => s.Id, _ => new List<RvoHit>());
        foreach (var company in companies)
        {
            var scored = new List<(RvoScheme Scheme, int Score, List<string> Reasons)>();
            foreach (var scheme in eligible)
                if (Score(scheme, company, rules) is { } match && match.Score >= rules.MinScore)
                    scored.Add((scheme, match.Score, match.Reasons));
            // Ties are broken by the most recent RVO change and then by ordinal title, so repeated
            // runs over the same data give the same order and keep the same top picks.
            var best = scored.OrderByDescending(x => x.Score).ThenByDescending(x => x.Scheme.ChangedAtRvo).ThenBy(x => x.Scheme.Title, StringComparer.Ordinal);
            // A MaxPerCompany of 0 means no cap, not zero hits; From clamps it to 0–50.
            foreach (var (scheme, score, reasons) in rules.MaxPerCompany > 0 ? best.Take(rules.MaxPerCompany) : best)
                hits[scheme.Id].Add(new RvoHit(company.Facts.CustomerId, [Reason("score", score.ToString(CultureInfo.InvariantCulture)), .. reasons], score));
        }
        return hits;
    }

    public static List<string> Split(string? lines) => string.IsNullOrEmpty(lines)
        ? [] : lines.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>
    /// Inner newlines are turned into spaces so that every value stays one line for Split.
    /// </summary>
    public static string Join(IEnumerable<string> values) => string.Join("\n", values.Select(v => v.Replace("\n", " ").Trim()).Where(v => v.Length > 0));

    /// <summary>
    /// "|" separates reason parts and "\n" separates stored reasons, so both are replaced inside
    /// parts to keep Split and ScoreOf working.
    /// </summary>
    public static string Reason(params string[] parts) => string.Join("|", parts.Select(p => p.Replace("|", "/").Replace("\n", " ")));

    /// <summary>One rule per line.</summary>
    public sealed record SectorRule(string Key, IReadOnlyList<string> Values);

    /// <summary>Alternatives are ORed, each alternative is ANDed (<see cref="ClientRules.Alternative"/>).</summary>
    public sealed record TargetRule(string Target, IReadOnlyList<ClientRules.Alternative> Alternatives);

    public sealed record Rules(IReadOnlyList<SectorRule> Sectors, IReadOnlyList<TargetRule> Targets,
        IReadOnlyList<string> Exclude, bool IncludeClosed, bool IncludeGeneric)
    {
        public int MinScore { get; init; } = 40;
        public int MaxPerCompany { get; init; } = 5;
        /// <summary>Schemes not changed in RVO for this long do not show; 0 turns the check off.</summary>
        public int MaxAgeMonths { get; init; } = 24;
        /// <summary>Clock for the deadline checks; null skips them (unit tests).</summary>
        public DateOnly? Today { get; init; }
    }
}
