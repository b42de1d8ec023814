/*
 * Ranks candidate items against a document's text and file name by keyword scoring, and reports
 * the detected year and period along with up to three scored candidates. Classify normalizes the
 * text, the file name and each item title, asks DetectPeriod for the dominant year and optional
 * quarter, and then scores every item. The score comes from the Kinds keyword table, the item's
 * own title words, the type the user picked and a year match. Phrases match only as whole
 * space-delimited words through Contains, so every string is normalized and padded with spaces
 * first. Confidence turns a score and a competing score into a percentage from 0 to 95.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace CustomerPortal.Services.Recognition;

public static partial class DocumentClassifier
{
    public const int MinScore = 4;

    public const int MinConfidence = 35;

    /// <summary>
    /// Scores every item independently and returns at most three with a positive score, best first;
    /// currentYear caps which years DetectPeriod accepts, at currentYear + 1.
    /// </summary>
    public static Classification Classify(string text, string fileName, IReadOnlyList<ClassifierItem> items, int currentYear, string? documentType = null)
    {
        var allowedKeys = DocumentTypes.ItemKeys(documentType);
        var scopeTitleWords = DocumentTypes.TitleWords(documentType);
        // Padding with a space on each side lets Contains match a phrase at the very start or end
        // of the text.
        var body = " " + Normalize(text) + " ";
        var name = " " + Normalize(Path.GetFileNameWithoutExtension(fileName).Replace('_', ' ').Replace('.', ' ')) + " ";
        var (year, period) = DetectPeriod(body, name, currentYear);
        var scored = new List<(ClassifierItem Item, int Score)>();

        foreach (var item in items)
        {
            var title = " " + Normalize(item.Title) + " ";
            // A kind applies when its Keys list the item's key, or when one of its TitleWords
            // appears as a whole word in the item title; a keyless item can still match by title.
            var kinds = Kinds.Where(k => item.Key is not null && k.Keys.Contains(item.Key) || k.TitleWords.Any(w => Contains(title, w))).ToList();
            var score = 0;

            foreach (var kind in kinds)
            {
                // Each strong phrase found is worth 3 and weak phrases add 1 each, capped at 4;
                // for example 2 strong and 5 weak hits give 6 + 4 = 10.
                var value = kind.Strong.Count(p => Contains(body, p)) * 3 + Math.Min(4, kind.Weak.Count(p => Contains(body, p)));
                // A file name carrying the kind's title word or a strong phrase adds 3 once,
                // however many of them match.
                if (kind.TitleWords.Any(w => Contains(name, w)) || kind.Strong.Any(p => Contains(name, p)))
                {
                    value += 3;
                }

                // The best matching kind counts, not the sum, so an item that fits several kinds
                // gains nothing extra from the overlap.
                score = Math.Max(score, value);
            }

            // The type the user picked seeds what is searched for. This must outweigh other years and families,
            // or a period on an old document would pull in an item of another type.
            if (documentType is not null && (item.Key is not null && allowedKeys.Contains(item.Key) || scopeTitleWords.Any(w => Contains(title, w))))
            {
                score += 3;
            }

            // Title words are the distinct words of at least four characters that are not stop
            // words or all digits, so the year in a title like "Jaaropgaaf 2024" is left out.
            var words = Words(title).ToList();
            // Each title word found in the body adds 1, up to 3; each found in the file name adds
            // 2, up to 4.
            score += Math.Min(3, words.Count(w => Contains(body, w)));
            score += Math.Min(4, 2 * words.Count(w => Contains(name, w)));

            var itemYear = item.Year;
            // A year written in the item title overrides item.Year.
            var titleYear = YearPattern().Match(item.Title);
            if (titleYear.Success)
            {
                itemYear = int.Parse(titleYear.Value, CultureInfo.InvariantCulture);
            }

            // The year adjustment applies only to an item that already scored, so a matching year
            // alone never makes a candidate; a mismatch costs 3 points.
            if (score > 0 && year is not null)
            {
                if (itemYear is not null)
                {
                    score += year == itemYear ? 2 : -3;

                    // Periods are compared only when both are quarter keys such as "2024-Q2",
                    // which are longer than a bare four-digit year.
                    if (period is { Length: > 4 } && item.PeriodKey is { Length: > 4 })
                    {
                        score += period == item.PeriodKey ? 2 : -1;
                    }
                }
            }

            // Penalties can push a score below zero, so it is clamped; items at zero are dropped
            // from the candidates below.
            scored.Add((item, Math.Max(0, score)));
        }

        // Sorting by title ordinally breaks ties on score, so equal scores always come out in the
        // same order.
        var ranked = scored.OrderByDescending(s => s.Score).ThenBy(s => s.Item.Title, StringComparer.Ordinal).ToList();
        var second = ranked.Count > 1 ? ranked[1].Score : 0;
        // The leader is measured against the runner-up, and every other candidate against the
        // leader. That gives the others a margin of zero, so their confidence is at most half
        // their strength.
        var candidates = ranked
            .Where(s => s.Score > 0)
            .Take(3)
            .Select((s, i) => new ClassifierCandidate(s.Item.Id, s.Item.Title, s.Score, Confidence(s.Score, i == 0 ? second : ranked[0].Score)))
            .ToList();

        return new Classification(year, period, candidates);
    }

    /// <summary>0–100, deliberately capped below 100: nothing the keyword pass can say amounts to a certainty.</summary>
    public static int Confidence(int score, int other)
    {
        if (score <= 0)
        {
            return 0;
        }

        // Strength rises toward 1 as the score grows, and margin is the share of the score by
        // which it beats the other. For example, score 11 against 0 gives 1 - e^-2 ≈ 0.865 and
        // margin 1, so 86. The same score against 11 gives margin 0, so 43. A score of 20 against
        // 0 would give 97 but is capped at 95.
        var strength = 1 - Math.Exp(-score / 5.5);
        var margin = Math.Clamp((double)(score - other) / score, 0, 1);
        return (int)Math.Round(Math.Min(95, 100 * strength * (0.5 + 0.5 * margin)));
    }

    /// <summary>
    /// The year is the one that comes up most, weighting the filename and year-bearing phrases. Jaaropgaaf 2024 filed in 2025
    /// would otherwise match 2025 items against a 2024 declaration.
    /// </summary>
    public static (int? Year, string? Period) DetectPeriod(string body, string name, int currentYear)
    {
        // Maps each candidate year to the total weight of its occurrences.
        var weights = new Dictionary<int, int>();
        void Count(string text, int weight, int contextWeight)
        {
            foreach (Match match in YearPattern().Matches(text))
            {
                var year = int.Parse(match.Value, CultureInfo.InvariantCulture);
                // Years after next year are ignored, so a later number such as a reference code is
                // not taken for the period.
                if (year is < 2000 or > 2100 || year > currentYear + 1)
                {
                    continue;
                }

                // Looks back up to 24 characters for a context word. The check is a plain
                // substring test, so longer words containing one, such as "overzicht" containing
                // "over", count too.
                var before = text[Math.Max(0, match.Index - 24)..match.Index];
                var contextual = YearContext.Any(w => before.Contains(w, StringComparison.Ordinal));
                weights[year] = weights.GetValueOrDefault(year) + (contextual ? contextWeight : weight);
            }
        }

        // Body years weigh 1, or 4 after a context word such as "jaaropgaaf"; file name years
        // always weigh 5. For example, "jaaropgaaf 2024" plus two bare mentions of 2025 gives 2024
        // a weight of 4 against 2 and picks 2024.
        Count(body, 1, 4);
        Count(name, 5, 5);
        if (weights.Count == 0)
        {
            return (null, null);
        }

        // The heaviest year wins, and a tie goes to the later year.
        var year = weights.OrderByDescending(w => w.Value).ThenByDescending(w => w.Key).First().Key;
        var all = name + " " + body;
        // Only the first quarter mention is used, with the file name searched first; it counts
        // only when its year equals the chosen year.
        var quarter = QuarterPattern().Match(all);
        if (quarter.Success)
        {
            // The two alternatives of QuarterPattern fill different groups, so whichever matched
            // supplies the quarter and year.
            var q = quarter.Groups["q1"].Success ? quarter.Groups["q1"].Value : quarter.Groups["q2"].Value;
            var y = quarter.Groups["y1"].Success ? quarter.Groups["y1"].Value : quarter.Groups["y2"].Value;
            if (y == year.ToString(CultureInfo.InvariantCulture))
            {
                return (year, $"{year}-Q{q}");
            }
        }

        return (year, year.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Lowercases, strips accents and collapses everything that is not a letter or a digit to a space.</summary>
    public static string Normalize(string value)
    {
        // FormD splits accented letters into a base letter plus a combining mark; the marks are
        // then skipped, so "notariële" becomes "notariele".
        var formD = value.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(formD.Length);
        var previousSpace = false;
        foreach (var character in formD)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsLetterOrDigit(character))
            {
                builder.Append(character);
                previousSpace = false;
                continue;
            }

            // Any run of characters other than letters and digits becomes a single space, so
            // phrases with one space between words match the normalized text.
            if (!previousSpace)
            {
                builder.Append(' ');
                previousSpace = true;
            }
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Both sides must be normalized and the haystack padded; the surrounding spaces keep "bij"
    /// from matching inside "bijdrage".
    /// </summary>
    private static bool Contains(string padded, string phrase) => padded.Contains(" " + phrase + " ", StringComparison.Ordinal);

    private static IEnumerable<string> Words(string title) => title
        .Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Where(w => w.Length >= 4 && !StopWords.Contains(w) && !w.All(char.IsDigit))
        .Distinct();

    /// <summary>
    /// Each entry lists the item keys it serves, title words matched against item titles and file
    /// names, strong phrases worth 3, and weak phrases worth 1. All entries are written already
    /// normalized, without accents or punctuation, since they are compared against normalized text.
    /// The last entry has no keys and is reached only through its title words.
    /// </summary>
    private static readonly Kind[] Kinds =
    [
        new(["income.annual-statement"], ["jaaropgaaf", "jaaropgave", "jaaropgaven"],
            ["jaaropgaaf", "jaaropgave", "fiscaal loon", "loon voor de loonheffing", "ingehouden loonheffing", "loonheffingskorting", "uniform pensioenoverzicht"],
            ["werkgever", "loonheffing", "uitkeringsinstantie", "pensioen", "werknemer", "uitkering", "premies volksverzekeringen"]),

        new(["home.woz", "rental.woz"], ["woz"],
            ["woz beschikking", "beschikking woz", "waarde onroerende zaken", "woz waarde", "waardepeildatum", "vastgestelde waarde"],
            ["gemeente", "beschikking", "aanslagbiljet", "gemeentelijke belastingen", "onroerendezaakbelasting", "belastingjaar"]),

        new(["home.mortgage-statement", "rental.mortgage"], ["hypotheek", "hypotheekgegevens"],
            ["jaaropgave hypotheek", "hypotheekrente", "betaalde rente", "restschuld", "hypothecaire lening", "eigenwoningschuld"],
            ["hypotheek", "leningdeel", "aflossing", "rente", "geldverstrekker", "lening"]),

        new(["home.notary-settlement"], ["notaris", "notarisafrekening"],
            ["nota van afrekening", "notariele afrekening", "afrekening notaris", "koopsom", "kosten koper"],
            ["notaris", "levering", "overdracht", "kadaster", "akte"]),

        new(["assets.bank", "bank.statements"], ["bank", "bankafschrift", "bankafschriften", "betaalrekening", "spaarrekening", "rekeningafschrift"],
            ["rekeningafschrift", "bankafschrift", "beginsaldo", "eindsaldo", "saldo per", "vorig saldo", "nieuw saldo", "jaaroverzicht"],
            ["saldo", "iban", "bij", "af", "rekeningnummer", "spaarrekening", "betaalrekening", "transactie", "boekdatum"]),

        new(["assets.investments"], ["belegging", "beleggings", "crypto"],
            ["beleggingsoverzicht", "effectenrekening", "portefeuille", "fiscaal jaaroverzicht", "dividendbelasting"],
            ["aandelen", "fondsen", "koers", "dividend", "crypto", "bitcoin", "beleggen"]),

        new(["assets.debts", "loans"], ["lening", "leningen", "schuld", "schulden", "aflossingsschema"],
            ["leningovereenkomst", "aflossingsschema", "openstaande schuld", "studieschuld", "hoofdsom"],
            ["lening", "aflossing", "rente", "schuld", "duo", "looptijd"]),

        new(["deductions.gifts"], ["gift", "giften"],
            ["anbi", "periodieke gift", "schenkingsovereenkomst", "uw gift", "uw donatie"],
            ["gift", "donatie", "bijdrage", "goed doel", "bedankt"]),

        new(["deductions.healthcare"], ["zorg", "zorgkosten"],
            ["zorgkosten", "zorgverzekeraar", "eigen risico", "zorgverzekering", "declaratieoverzicht"],
            ["apotheek", "tandarts", "fysiotherapie", "zorg", "vergoed", "declaratie"]),

        new(["deductions.annuity-alimony", "income.other"], ["lijfrente", "alimentatie", "overige inkomsten"],
            ["lijfrente", "partneralimentatie", "alimentatie", "lijfrentepremie"],
            ["premie", "uitkering", "ex partner", "inleg"]),

        new(["other.previous-return"], ["aangifte", "belastingaangifte"],
            ["aangifte inkomstenbelasting", "verzamelinkomen", "inkomen uit werk en woning", "box 1", "box 3", "aangifte vennootschapsbelasting"],
            ["belastingdienst", "aangifte", "box 2", "fiscaal partner"]),

        new(["other.provisional-assessments"], ["voorlopige", "aanslag", "aanslagen"],
            ["voorlopige aanslag", "aanslag inkomstenbelasting", "aanslagnummer", "definitieve aanslag", "voorlopige teruggaaf", "aanslag vennootschapsbelasting"],
            ["belastingdienst", "termijn", "te betalen", "terug te ontvangen", "dagtekening"]),

        new(["sales.invoices"], ["verkoopfactuur", "verkoopfacturen"],
            ["factuurnummer", "factuurdatum", "btw nummer", "totaal incl"],
            ["factuur", "btw", "excl", "incl", "betalingstermijn", "kvk"]),

        new(["purchases.invoices"], ["inkoopfactuur", "inkoopfacturen", "bonnetjes", "bonnen"],
            ["factuurnummer", "factuurdatum", "kassabon", "totaal incl"],
            ["factuur", "btw", "bon", "excl", "incl", "betaald"]),

        new(["vat.returns"], ["btw aangifte", "btw aangiften", "omzetbelasting"],
            ["aangifte omzetbelasting", "omzetbelasting", "voorbelasting", "btw aangifte", "verschuldigde omzetbelasting"],
            ["btw", "tijdvak", "belastingdienst", "leveringen"]),

        new(["payroll.journal", "payroll.wage-tax", "payroll.changes"], ["loon", "salaris", "salarisadministratie", "loonmutaties", "loonheffingsoverzichten", "loonheffing"],
            ["loonstrook", "salarisstrook", "loonjournaal", "loonaangifte", "loonheffingen", "brutoloon", "nettoloon"],
            ["werknemer", "salaris", "uren", "vakantiegeld", "loonheffing", "personeelsnummer"]),

        new(["contracts", "payroll.contracts", "rental.contracts"], ["contract", "contracten", "overeenkomst", "arbeidsovereenkomsten", "huurcontracten"],
            ["arbeidsovereenkomst", "huurovereenkomst", "overeenkomst", "ondergetekenden"],
            ["partijen", "artikel", "handtekening", "huurder", "verhuurder", "werkgever", "ingangsdatum"]),

        new(["rental.income"], ["huurinkomsten"],
            ["huurinkomsten", "huuropbrengst", "huurpenningen", "huuroverzicht"],
            ["huur", "huurder", "servicekosten"]),

        new(["rental.maintenance"], ["onderhoud", "onderhoudskosten"],
            ["onderhoudskosten", "reparatie", "werkzaamheden"],
            ["factuur", "onderhoud", "loodgieter", "schilder"]),

        new(["zzp.hours"], ["uren", "urenregistratie"],
            ["urenregistratie", "urencriterium", "totaal uren"],
            ["uren", "datum", "werkzaamheden"]),

        new(["zzp.mileage"], ["kilometer", "kilometers"],
            ["kilometerregistratie", "rittenregistratie", "kilometerstand", "zakelijke kilometers"],
            ["km", "rit", "kenteken", "bestemming"]),

        new(["business.investments"], ["investeringen", "investering"],
            ["investeringsoverzicht", "bedrijfsmiddel", "aanschafwaarde"],
            ["factuur", "afschrijving", "aanschaf"]),

        new(["business.inventory"], ["voorraad", "voorraadopname"],
            ["voorraadopname", "inventarisatie", "voorraadlijst"],
            ["voorraad", "aantal", "artikel", "kostprijs"]),

        new(["annual.previous"], ["jaarstukken", "jaarrekening", "notulen"],
            ["jaarrekening", "balans per", "winst en verliesrekening", "notulen", "algemene vergadering"],
            ["balans", "resultaat", "eigen vermogen", "toelichting"]),

        new([], ["identiteit", "id", "paspoort", "identiteitsbewijs", "legitimatie"],
            ["paspoort", "identiteitskaart", "rijbewijs", "nationaliteit", "documentnummer"],
            ["geboortedatum", "geldig tot", "nederlandse"]),
    ];

    /// <summary>
    /// Words that say nothing about a document's kind are kept out of the title words scored in
    /// Classify.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "van", "het", "een", "der", "den", "voor", "met", "bij", "per", "over", "naar", "en", "of", "de", "in", "op", "te", "uit",
        "alle", "eventueel", "indien", "nodig", "relevante", "overige", "gegevens", "overzicht", "overzichten", "kopie", "nieuwe",
        "the", "and", "for", "copy", "documents", "document",
    };

    /// <summary>
    /// A year within 24 characters after one of these words is weighted as the document's period in
    /// DetectPeriod.
    /// </summary>
    private static readonly string[] YearContext =
    [
        "belastingjaar", "jaaropgaaf", "jaaropgave", "jaaroverzicht", "boekjaar", "over", "jaar", "kalenderjaar", "tijdvak", "aangifte",
        "inkomstenbelasting", "volksverzekeringen", "omzetbelasting", "vennootschapsbelasting", "jaarrekening", "pensioenoverzicht", "zorgkosten", "hypotheek",
    ];

    /// <summary>
    /// The lookarounds stop a year from matching inside a longer digit run, such as 12024.
    /// </summary>
    [GeneratedRegex(@"(?<![0-9])20[0-9]{2}(?![0-9])")]
    private static partial Regex YearPattern();

    /// <summary>
    /// Matches "q3 2024", as well as "3 kwartaal 2024" and "3e kwartaal 2024", in lowercase
    /// normalized text.
    /// </summary>
    [GeneratedRegex(@"(?:\bq(?<q1>[1-4])\s+(?<y1>20[0-9]{2})\b)|(?:\b(?<q2>[1-4])\s*e?\s+kwartaal\s+(?<y2>20[0-9]{2})\b)")]
    private static partial Regex QuarterPattern();

    private sealed record Kind(string[] Keys, string[] TitleWords, string[] Strong, string[] Weak);
}

public sealed record DocumentFact(string Key, string Value);
