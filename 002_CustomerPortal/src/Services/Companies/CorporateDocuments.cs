/*
 * Reads the plain text of Dutch company documents (shareholder registers, UBO extracts and deeds
 * with articles) into typed read results, and Facts flattens those results into name/value pairs.
 * The register and UBO readers split the text into trimmed lines and drop any line naming a BSN or
 * SoFi number. Lines before the first holder or UBO header are read as company header facts, and
 * later lines are grouped into one block per party, which is then read with first-value-wins label
 * lookups through Value. The articles reader works on a whitespace-collapsed copy with phrase
 * patterns, and takes the deed date from a diacritic-folded copy. Every pattern runs under a
 * one-second match timeout.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.Recognition;

namespace CustomerPortal.Services.Companies;

/// <summary>Fact recognition for shareholder registers, ubo extracts and deed extracts.
/// What: the company, holder, share, interest and deed facts an extract states.
/// What could not be read stays absent rather than guessed; BSN and SoFi-number lines
/// are skipped and never read.</summary>
public static partial class CorporateDocuments
{
    // --- shape ---------------------------------------------------------------

    public static ShareRegisterRead ReadShareRegister(string text)
    {
        // Header facts come only from lines before the first holder block, because once a block is
        // open every later line is appended to it.
        var lines = Lines(text);
        string? company = null, kvk = null;
        long? total = null;
        // Each block holds the lines of one holder. Its first element is a synthetic "Naam: …"
        // line, or an empty string, so ReadHolder reads the name with the same label lookup as any
        // other line.
        var blocks = new List<List<string>>();
        List<string>? current = null;
        foreach (var line in lines)
        {
            // Sensitive lines are dropped before any matching, so they reach neither a block, the
            // header nor the table fallback.
            if (SensitiveLine(line))
                continue;
            // A line opening with "Aandeelhouder" (optionally numbered) starts a new holder;
            // "Aandeelhouder sinds" is a date of that holder, not a new one.
            var openingLine = HolderStartPattern().Match(line);
            // Example: "Aandeelhouder 2: Alpha Holding B.V." matches with rest "Alpha Holding
            // B.V." and opens a block seeded "Naam: Alpha Holding B.V."; a bare "Aandeelhouder"
            // opens a block seeded with an empty string. A rest beginning with "sinds" is left to
            // the block as a date line.
            if (openingLine.Success && !openingLine.Groups["rest"].Value.TrimStart().StartsWith("sinds", StringComparison.OrdinalIgnoreCase))
                blocks.Add(current = [openingLine.Groups["rest"].Value.Trim().Length > 0
                    ? "Naam: " + openingLine.Groups["rest"].Value.Trim()
                    : ""]);
            else if (Value(line, "naam en voornamen|naam(?: aandeelhouder| houder)?") is { } party
                && !IsCompanyLabel(line))
            {
                // A name line outside any block, or a second name line in a block that already has
                // a name, starts a new block, so registers that list holders only as repeated
                // "Naam:" lines still split per holder. The IsCompanyLabel test above keeps lines
                // such as "Naam vennootschap: X", which the bare "naam" label also matches, out of
                // the holders.
                if (current is null || current.Any(item => Value(item,
                    "naam(?: aandeelhouder| houder)?|naam en voornamen") is not null))
                    blocks.Add(current = []);
                current.Add("Naam: " + party);
            }
            else if (current is not null)
                current.Add(line);
            else
            {
                // Only lines before the first block get here; ??= keeps the first company name,
                // KvK number and issued total found.
                company ??= Value(line, CompanyLabels);
                kvk ??= Kvk(line);
                // Company header lines may state the issued number of shares.
                total ??= IssuedShares(line);
            }
        }

        // The register title is a fallback used only when no company label line was found.
        company ??= TitleCompany(lines, "(?:aandeelhoudersregister|register van aandeelhouders)");

        // Blocks that ReadHolder rejects come back as null and drop out through OfType.
        var readHolders = blocks
            .Select(ReadHolder)
            .OfType<ShareholderLine>()
            .ToList();
        // The table reader runs only when no keyed block gave a holder, so the two layouts are
        // never mixed in one result.
        if (readHolders.Count == 0)
            readHolders = TableRows(lines);

        // Without a stated issued total, the sum of the holders' shares is used, but only when
        // every holder has a count. An empty list sums to 0, which skips the fill below.
        long? sharesTotal = total ?? (readHolders.All(holder => holder.Shares is not null)
            ? readHolders.Sum(holder => holder.Shares)
            : null);
        // Example: holders of 100 and 300 shares and no stated total give 400, so they get Percent
        // 25.00 and 75.00. Holders whose percentage was read keep it, and the returned total stays
        // the stated one, null here.
        if (sharesTotal is > 0)
            readHolders = readHolders
                .Select(holder => holder.Percent is null && holder.Shares is { } shares
                    ? holder with { Percent = Math.Round(100m * shares / sharesTotal.Value, 2) }
                    : holder)
                .ToList();

        return new ShareRegisterRead(Clean(company), kvk, total, readHolders);
    }

    /// <summary>
    /// Each field takes the first line that yields it through ??=, so a repeated label later in the
    /// block does not overwrite it; the pledge and usufruct flags are OR-ed over all lines.
    /// </summary>
    private static ShareholderLine? ReadHolder(List<string> block)
    {
        string? name = null, kvk = null, soort = null, numbers = null;
        DateOnly? birthdate = null, acquired = null;
        long? shares = null;
        decimal? percent = null;
        bool pledge = false, usufruct = false;

        foreach (var line in block)
        {
            name ??= Value(line, "naam(?: aandeelhouder| houder)?|naam en voornamen|statutaire naam");
            kvk ??= Kvk(line);
            if (Value(line, "geboortedatum|geboren(?: op)?") is { } birth)
                birthdate ??= KvkExtractParser.ParseDate(birth, out _);
            // One count value can carry several facts: "100 aandelen (25%) nrs 1 t/m 100" gives
            // shares 100, percent 25 and numbers "nrs 1 t/m 100", because Number skips digits that
            // run into a percent sign.
            if (Value(line, "aantal (?:gewone |geplaatste )?aandelen|aandelen|aantal") is { } count)
            {
                shares ??= Number(count);
                percent ??= Percent(count);
                numbers ??= NumbersPattern().Match(count) is { Success: true } range
                    ? range.Value.Trim() : null;
            }
            // A percentage is read either as "NN %" or as a bare number, and the bare form counts
            // only above 0 and up to 100: "Belang: 40" gives 40, while "Belang: 0" gives nothing.
            if (Value(line, "percentage|belang|aandelenbelang|aandeel in (?:het )?(?:geplaatst(?:e)? )?kapitaal") is { } pct)
                percent ??= Percent(pct) ?? (decimal.TryParse(pct.Trim().Replace(',', '.'),
                        NumberStyles.Number, CultureInfo.InvariantCulture, out var unit)
                    && unit is > 0 and <= 100 ? unit : null);
            // A kind longer than 40 characters is dropped rather than kept.
            soort ??= Value(line, "soort(?: aandelen)?|soort en aantal") is { } kind && kind.Length <= 40
                ? kind : null;
            numbers ??= Value(line, "nummers?(?: van de aandelen)?|nummering(?: aandelen)?|genummerd");
            if (Value(line, "datum (?:van )?(?:verkrijging|inschrijving|levering|toetreding|uitgifte)|verkregen op|aandeelhouder sinds|sinds") is { } date)
                acquired ??= KvkExtractParser.ParseDate(date, out _);
            // A marking counts only when Marked finds no negation such as "nee" or "geen" on the
            // line.
            pledge |= Marked(line, "pandrecht|pandhouder|verpand");
            usufruct |= Marked(line, "vruchtgebruik|vruchtgebruiker");
        }
        name = Clean(name);
        // A block is dropped when its cleaned name is missing or shorter than two characters, or
        // when the name contains a digit while there is no KvK number and LooksLikeOrganisation
        // rejects it.
        if (name is null || name.Length < 2 || (name.Any(char.IsDigit) && kvk is null
            && !KvkExtractParser.LooksLikeOrganisation(name)))
            return null;
        // A KvK number makes the holder an organisation. Without one, a birthdate decides for a
        // person, and otherwise the name test decides; an organisation's birthdate is then
        // discarded.
        bool organisation = kvk is not null || (!birthdate.HasValue
            && KvkExtractParser.LooksLikeOrganisation(name));
        // The seventh argument is true just when a percentage was read from the block. The with
        // expression in ReadShareRegister changes only Percent, so a computed percentage leaves
        // this false.
        return new ShareholderLine(name, organisation, kvk,
            organisation ? null : birthdate, shares, percent, percent is not null,
            Clean(soort), Clean(numbers), acquired, pledge, usufruct);
    }

    // Some extracts list holders as a table ("Naam  Nummer van aandelen  Percentage") rather
    // than as keyed blocks. Each row becomes one holder.
    private static List<ShareholderLine> TableRows(List<string> lines)
    {
        var rows = new List<ShareholderLine>();
        foreach (var raw in lines)
        {
            if (SensitiveLine(raw))
                continue;
            var match = TableRowPattern().Match(raw);
            // Rows whose name part contains "totaal", "naam", "aandeelhouder" or "geplaatst" are
            // header or total lines and are skipped.
            if (!match.Success || Regex.IsMatch(match.Groups["name"].Value,
                @"(?i)\b(?:totaal|naam|aandeelhouder|geplaatst)\b", RegexOptions.None, Timeout))
                continue;
            var name = Clean(match.Groups["name"].Value);
            bool organisation = KvkExtractParser.LooksLikeOrganisation(name);
            // Example row "Alpha Holding B.V.   600   60%" gives name "Alpha Holding B.V.", shares
            // 600 and percent 60. A percentage above 100 fails ParseDecimal and is left null.
            decimal? percent = match.Groups["pct"].Success
                ? ParseDecimal(match.Groups["pct"].Value) : null;
            // Table rows carry no KvK number, birthdate, kind, numbers, acquisition date or
            // markings.
            rows.Add(new ShareholderLine(name, organisation, null, null,
                Number(match.Groups["shares"].Value), percent, percent.HasValue,
                null, null, null, false, false));
        }
        return rows;
    }

    /// <summary>
    /// Reads the extract the same way as the register: header lines before the first UBO header
    /// give company and KvK, and each UBO header opens a block.
    /// </summary>
    public static UboExtractRead ReadUboExtract(string text)
    {
        var lines = Lines(text);
        string? company = null, kvk = null;
        DateOnly? dated = null;
        var blocks = new List<List<string>>();
        List<string>? current = null;
        foreach (var line in lines)
        {
            if (SensitiveLine(line))
                continue;
            // Example: "UBO 1: J. Jansen" leaves rest ": J. Jansen", hence the TrimStart, and
            // seeds "Naam: J. Jansen". The pattern refuses "UBO-register" and "UBO sinds", so
            // those lines are not taken as a new UBO.
            if (UboStartPattern().Match(line) is { Success: true } opening)
                blocks.Add(current = [opening.Groups["rest"].Value.Trim().Length > 0
                    ? "Naam: " + opening.Groups["rest"].Value.Trim().TrimStart(':', '.', ' ')
                    : ""]);
            else
            {
                // The first date-labelled line sets the extract date. Before any block the line is
                // consumed, so it cannot become the company name; inside a block it is still added
                // below.
                if (dated is null && Value(line, "(?:datum uittreksel|uittreksel (?:is )?vervaardigd op|vervaardigd op|gegevens zijn vervaardigd op|datum)") is { } date)
                {
                    dated = KvkExtractParser.ParseDate(date, out _);
                    if (current is null)
                        continue;
                }
                if (current is not null)
                    current.Add(line);
                else
                {
                    // Here a bare "Naam" label also counts as the company, since persons are
                    // introduced by UBO headers rather than by name lines.
                    company ??= Value(line, "naam (?:van de )?vennootschap|statutaire naam|vennootschap|naam rechtspersoon|rechtspersoon|naam(?: (?:rechtspersoon|onderneming|entiteit|organisatie))?");
                    kvk ??= Kvk(line);
                }
            }
        }
        var ubos = blocks
            .Select(ReadUbo)
            .OfType<UboLine>()
            .ToList();
        // When no labelled date was found, the whole text is searched through ExtractDate, with
        // null text passed as an empty string.
        return new UboExtractRead(Clean(company), kvk,
            dated ?? KvkExtractParser.ExtractDate(text ?? ""), ubos);
    }

    /// <summary>
    /// Fields are first-wins as in ReadHolder; the result is null when no name of two or more
    /// characters can be formed.
    /// </summary>
    private static UboLine? ReadUbo(List<string> block)
    {
        string? name = null, first = null, last = null, nature = null, extentText = null;
        DateOnly? birthdate = null, since = null;

        foreach (var line in block)
        {
            name ??= Value(line, "naam|volledige naam");
            first ??= Value(line, "voornamen|voornaam");
            last ??= Value(line, "geslachtsnaam|achternaam");
            if (Value(line, "geboortedatum|geboren(?: op)?") is { } birth)
                birthdate ??= KvkExtractParser.ParseDate(birth, out _);
            // The combined label is checked first because the bare "aard" label below also matches
            // that line and would take "en omvang … belang: X" as its value.
            if (Value(line, "aard en omvang(?: van het)?(?: economisch)? belang") is { } bothText)
            {
                nature ??= bothText;
                extentText ??= bothText;
            }
            nature ??= Value(line, "aard(?: van het)?(?: economisch)? belang|aard");
            extentText ??= Value(line, "omvang(?: van het)?(?: economisch)? belang|omvang");
            if (Value(line, "datum (?:registratie|inschrijving|ingang|aanvang)|ubo sinds|sinds|ingangsdatum") is { } date)
                since ??= KvkExtractParser.ParseDate(date, out _);
        }
        // With no full-name line, the name is built as "surname, given", e.g. "Jansen, Jan", or
        // only the surname when no given names appear.
        if (name is null && (last is not null))
            name = first is null ? last : last + ", " + first;
        name = Clean(name);
        if (name is null || name.Length < 2)
            return null;

        // Without a nature line, the whole block text is scanned for interest kinds.
        var interests = Natures(nature ?? string.Join(" ", block));

        // "meer dan X% tot en met Y%".
        var band = BandPattern().Match(extentText ?? "");
        decimal? low = null, high = null;
        string? extent = null;
        // Example: "meer dan 25% tot en met 50%" gives low 25, high 50 and that phrase as the
        // extent text.
        if (band.Success)
        {
            low = ParseDecimal(band.Groups["low"].Value);
            high = ParseDecimal(band.Groups["high"].Value);
            extent = band.Value.Trim();
        }
        else if (extentText is not null && PercentPattern().Match(extentText) is { Success: true } percent)
        {
            low = high = ParseDecimal(percent.Groups["p"].Value);
            extent = percent.Value.Trim();
        }

        return new UboLine(name, birthdate, interests, extent, low, high, since);
    }

    // The kinds of interest a block names.
    public static List<UboInterest> Natures(string text)
    {
        // Each kind is tested on its own in a fixed order, so a text can yield several interests
        // or none; "\bstem" also covers longer words such as "stemrecht".
        var lowered = DocumentClassifier.Normalize(text);
        var interests = new List<UboInterest>();
        if (Regex.IsMatch(lowered, @"\beigendom", RegexOptions.None, Timeout))
            interests.Add(UboInterest.Ownership);
        if (Regex.IsMatch(lowered, @"\bstem", RegexOptions.None, Timeout))
            interests.Add(UboInterest.Voting);
        if (Regex.IsMatch(lowered, @"zeggenschap|\bcontrole\b", RegexOptions.None, Timeout))
            interests.Add(UboInterest.Control);
        if (Regex.IsMatch(lowered, @"hoger leidinggevend|pseudo", RegexOptions.None, Timeout))
            interests.Add(UboInterest.Pseudo);
        return interests;
    }

    // --- deed articles --------------------------------------------------------

    public static ArticlesRead ReadArticles(string text)
    {
        // Null text reads as empty, which leaves every field null or false.
        var raw = text ?? "";
        // Collapsing whitespace lets the phrase patterns match across line breaks.
        var collapsed = Regex.Replace(raw, @"\s+", " ", RegexOptions.None, Timeout);
        // Only the first 25 non-empty lines decide whether the deed is an amendment.
        var head = string.Join(" ", Lines(raw).Take(25));

        string? name = NamePattern().Match(collapsed) is { Success: true } orm ? NameOf(orm.Groups["n"].Value) : null;
        var form = FormOfText(collapsed, name);
        var seat = SeatPattern().Match(collapsed) is { Success: true } seatMatch ? Clean(seatMatch.Groups["c"].Value) : null;
        bool amendment = Regex.IsMatch(DocumentClassifier.Normalize(head),
            @"statutenwijziging|wijziging (?:van )?(?:de )?statuten|statuten gewijzigd", RegexOptions.None, Timeout);
        var notary = NotaryPattern().Match(collapsed) is { Success: true } notaryMatch ? Clean(notaryMatch.Groups["n"].Value) : null;
        string? authorized = CapitalPattern("maatschappelijk").Match(collapsed) is
            { Success: true } maatschappelijk ? Clean(maatschappelijk.Groups["v"].Value) : null;
        string? issued = CapitalPattern("geplaatst(?:e)?").Match(collapsed) is
            { Success: true } geplaatst ? Clean(geplaatst.Groups["v"].Value) : null;
        var classes = new List<string>();
        // Share classes are lower-cased and kept once each in order of first appearance; at most
        // six are returned.
        foreach (Match match in ClassPattern().Matches(collapsed))
        {
            var value = Clean(match.Value).ToLowerInvariant();
            if (!classes.Contains(value))
                classes.Add(value);
        }
        var normalisedCollapsed = DocumentClassifier.Normalize(collapsed);
        string? board = null;
        // The "one or more directors" wording is tested first; a supervisory board is appended to
        // whichever board wording was found.
        if (Regex.IsMatch(normalisedCollapsed,
            @"\bbestuur bestaande uit (?:een|1) of meer bestuurders\b", RegexOptions.None, Timeout))
            board = "A board of one or more directors";
        else if (Regex.IsMatch(normalisedCollapsed,
            @"\bbestuur bestaande uit (?:een|1) bestuurder\b", RegexOptions.None, Timeout))
            board = "A board of one director";
        if (Regex.IsMatch(normalisedCollapsed,
            @"\braad van commissarissen\b", RegexOptions.None, Timeout))
            board = board is null
                ? "A supervisory board"
                : board + " and a supervisory board";

        // Capital texts are capped at 120 characters by Limit.
        return new ArticlesRead(name, form, seat, DeedDate(raw), amendment, notary,
            Limit(authorized, 120), Limit(issued, 120), [.. classes.Take(6)], board);
    }

    private static string? NameOf(string rest)
    {
        rest = rest.TrimStart(' ', ':', '"', '“', '\'');
        // Prefer a name ending in a full "B.V." or "N.V." suffix at a clause boundary;
        // otherwise take the first clause.
        var quoted = Regex.Match(rest,
            @"^(?<n>.{1,120}?\b[BN]\.?\s?V\.?)(?=[\s,;""”']|$)", RegexOptions.None, Timeout);
        var clause = quoted.Success
            ? quoted.Groups["n"].Value
            : Regex.Match(rest, @"^[^;,\n]{2,120}?(?=[.;]\s|,|$)", RegexOptions.None, Timeout).Value;
        var n = clause.Trim('"', '“', '”', '\'');
        return Clean(n);
    }

    public static LegalForm? FormOfText(string text, string? name)
    {
        var lower = DocumentClassifier.Normalize(text);
        // The order decides ties: a text naming both a besloten and a naamloze vennootschap yields
        // the private form.
        if (Regex.IsMatch(lower, @"\bbesloten vennootschap\b", RegexOptions.None, Timeout))
            return LegalForm.PrivateLimitedCompany;
        if (Regex.IsMatch(lower, @"\bnaamloze vennootschap\b", RegexOptions.None, Timeout))
            return LegalForm.PublicLimitedCompany;
        // Requiring "de stichting" followed by draagt, heeft or is means a passing mention of a
        // stichting elsewhere in the text doesn't set the form.
        if (Regex.IsMatch(lower, @"\bde stichting (?:draagt|heeft|is)\b", RegexOptions.None, Timeout))
        {
            return Regex.IsMatch(lower, @"\bstichting administratiekantoor\b", RegexOptions.None, Timeout)
                ? LegalForm.StichtingAdministratiekantoor : LegalForm.Foundation;
        }
        if (Regex.IsMatch(lower, @"\bde cooperatie (?:draagt|heeft|is)\b", RegexOptions.None, Timeout))
            return LegalForm.Cooperative;
        if (Regex.IsMatch(lower, @"\bde vereniging (?:draagt|heeft|is)\b", RegexOptions.None, Timeout))
            return LegalForm.Association;
        // With no form phrase, the name suffix decides through FormOfName, and that enum's default
        // value counts as no form.
        if (name is not null)
        {
            var suffix = KvkExtractImport.FormOfName(name);
            return suffix == default ? null : suffix;
        }
        return null;
    }

    // The date following "heden", "akte van oprichting" or "verleden op".
    // Bounded and rules-only.
    public static DateOnly? DeedDate(string text)
    {
        // Fold lower-cases and strips diacritics, so the deed-date pattern needs no ignore-case
        // option.
        var value = Fold(text ?? "");
        foreach (Match start in DeedDatePattern().Matches(value))
        {
            // A numeric date counts from 1850 on; otherwise a written-out date is tried.
            var rest = start.Groups["rest"].Value;
            // The numeric parse sees at most 60 characters after the marker and counts only years
            // from 1850 on. Each marker is tried in order of appearance, and the first that gives
            // a date wins.
            if (KvkExtractParser.ParseDate(rest.Length > 60 ? rest[..60] : rest, out _) is { } read
                && read.Year >= 1850)
                return read;
            if (WordsDate(rest) is { } wordsDate)
                return wordsDate;
        }
        return null;
    }

    // Dutch words-form date: "twintig september tweeduizend vijfentwintig" (cardinal day,
    // or "eerste"/"de eerste", and a century + remainder year form).
    private static DateOnly? WordsDate(string text)
    {
        var match = WordsDatePattern().Match(text);
        if (!match.Success)
            return null;
        // Example: "de eerste maart negentienhonderd negentig" gives day 1, month 3 (index 2 in
        // Months plus one) and year 1900 + 90 = 1990.
        int day = match.Groups["d"].Value == "eerste"
            ? 1 : NumberWords.GetValueOrDefault(match.Groups["d"].Value);
        int month = Array.IndexOf(Months, match.Groups["m"].Value) + 1;
        var yearWords = match.Groups["y"].Value.Replace(" ", "", StringComparison.Ordinal);
        int? year = null;
        // The two markers cannot both prefix the same word, so at most one iteration sets the
        // year. An unknown remainder leaves it null, and the date is then rejected.
        foreach (var (marker, century) in new[]
        {
            ("tweeduizend", 2000),
            ("negentienhonderd", 1900),
        })
        {
            if (!yearWords.StartsWith(marker, StringComparison.Ordinal))
                continue;
            var tens = yearWords[marker.Length..];
            year = tens.Length == 0
                ? century
                : NumberWords.TryGetValue(tens, out var value) ? century + value : null;
        }
        // The DaysInMonth check rejects days the month lacks, e.g. "eenendertig juni" gives day 31
        // in a 30-day month, so null.
        return day is >= 1 and <= 31 && month >= 1
            && year is int parsedYear && day <= DateTime.DaysInMonth(parsedYear, month)
            ? new DateOnly(parsedYear, month, day) : null;
    }

    /// <summary>
    /// Builds the words for 1 to 99: units 1–9, teens 10–19, tens 20–90, and compounds "unit + en +
    /// ten"; e.g. "vijfentwintig" is 20 + 10·0 + 4 + 1 = 25.
    /// </summary>
    static Dictionary<string, int> BuildNumberWords()
    {
        const string units = "een twee drie vier vijf zes zeven acht negen";
        const string teens = "tien elf twaalf dertien veertien vijftien zestien zeventien"
            + " achttien negentien";
        const string tens = "twintig dertig veertig vijftig zestig zeventig tachtig negentig";
        var words = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int index = 0; index < units.Split().Length; index++)
            words[units.Split()[index]] = index + 1;
        for (int index = 0; index < teens.Split().Length; index++)
            words[teens.Split()[index]] = 10 + index;
        for (int index = 0; index < tens.Split().Length; index++)
        {
            var ten = tens.Split()[index];
            words[ten] = 20 + 10 * index;
            for (int unit = 0; unit < units.Split().Length; unit++)
                words[units.Split()[unit] + "en" + ten] = 20 + 10 * index + unit + 1;
        }
        return words;
    }

    /// <summary>
    /// The pattern is lower-case only and expects Folded text; the year allows one word after the
    /// century word, with or without a space.
    /// </summary>
    [GeneratedRegex(@"^(?:de\s+)?(?<d>[a-z]+)\s+(?<m>januari|februari|maart|april|mei|juni|juli|augustus|september|oktober|november|december)\s+(?<y>(?:tweeduizend|negentienhonderd)(?:\s?[a-z]+)?)\b", RegexOptions.None, 1000)]
    private static partial Regex WordsDatePattern();

    /// <summary>
    /// The rest group sits in a lookahead, so up to 120 following characters are captured without
    /// being consumed and later markers are still found.
    /// </summary>
    [GeneratedRegex(@"\b(?:heden|vandaag|akte van oprichting(?: d\.d\.| van| verleden op)?|oprichtingsakte(?: d\.d\.| van)?|verleden op)\s*,?\s*(?=(?<rest>.{0,120}))", RegexOptions.None, 1000)]
    private static partial Regex DeedDatePattern();

    // --- facts -----------------------------------------------------------------

    // The facts each document type states, as name/value pairs.
    public static IEnumerable<DocumentFact> Facts(string type, string text)
    {
        // The method is an iterator, so the text is read only when the result is enumerated; an
        // unknown type yields nothing.
        switch (type)
        {
            case "ubo-extract":
                var read = ReadUboExtract(text);
                if (read.CompanyName is not null)
                    yield return new DocumentFact("company-name", read.CompanyName);
                // The extract date is written as yyyy-MM-dd, while the deed date below uses
                // dd-MM-yyyy.
                if (read.ExtractDate is { } dated)
                    yield return new DocumentFact("extract-date",
                        dated.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                // At most the first three UBOs become facts, with the extent text in brackets when
                // present.
                foreach (var ubo in read.Ubos.Take(3))
                    yield return new DocumentFact("ubo", ubo.Extent is null
                        ? ubo.Name : ubo.Name + " (" + ubo.Extent + ")");
                break;
            case "articles":
                var deed = ReadArticles(text);
                if (deed.CompanyName is not null)
                    yield return new DocumentFact("company-name", deed.CompanyName);
                if (deed.LegalForm is { } form)
                    yield return new DocumentFact("legal-form", DutchFormName(form));
                if (deed.Seat is not null)
                    yield return new DocumentFact("statutory-seat", deed.Seat);
                if (deed.DeedDate is { } issued)
                    yield return new DocumentFact("deed-date",
                        issued.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture));
                if (deed.Notary is not null)
                    yield return new DocumentFact("notary", deed.Notary);
                break;
            case "shareholder-register":
                var register = ReadShareRegister(text);
                if (register.CompanyName is not null)
                    yield return new DocumentFact("company-name", register.CompanyName);
                // At most three holders are listed: a percentage is shown as e.g. "Alpha B.V. (25
                // %)", else a share count as "(100 aandelen)", else the bare name.
                foreach (var holder in register.Shareholders.Take(3))
                    yield return new DocumentFact("shareholder", holder.Percent is { } percent
                        ? holder.Name + " (" + percent.ToString("0.##", CultureInfo.InvariantCulture) + " %)"
                        : holder.Shares is { } shares ? $"{holder.Name} ({shares} aandelen)" : holder.Name);
                break;
            default:
                break;
        }
    }

    // The Dutch name each legal form is written as.
    public static string DutchFormName(LegalForm form) => form switch
    {
        LegalForm.PrivateLimitedCompany => "BV",
        LegalForm.PublicLimitedCompany => "NV",
        LegalForm.Foundation => "Stichting",
        LegalForm.Association => "Vereniging",
        LegalForm.Cooperative => "Coöperatie",
        LegalForm.StichtingAdministratiekantoor => "Stichting administratiekantoor",
        LegalForm.EuropeanCompany => "SE",
        LegalForm.EuropeanCooperative => "SCE",
        LegalForm.EESV => "EESV",
        LegalForm.Rederij => "Rederij",
        LegalForm.Kerkgenootschap => "Kerkgenootschap",
        LegalForm.PublicLawEntity => "Publiekrechtelijke rechtspersoon",
        _ => form.ToString(),
    };

    // Registers write persons as "surname, given"; this puts the given names first.
    // Organisations and names with more than one comma stay as they are.
    public static string GivenNamesFirst(string name)
    {
        // Example: "Jansen, Jan" becomes "Jan Jansen"; a comma at the first or last position
        // leaves the name unchanged.
        var comma = name.IndexOf(',', StringComparison.Ordinal);
        if (comma > 0 && comma != name.Length - 1 && name.IndexOf(',', comma + 1) < 0
            && !KvkExtractParser.LooksLikeOrganisation(name))
            return (name[(comma + 1)..].Trim() + " " + name[..comma].Trim()).Trim();
        return name;
    }

    // --- parsing helpers --------------------------------------------------------

    // Only these are company headers. A party's own label ("Naam:", "Aandeelhouder:",
    // "Naam en voornamen:") must NOT match, or a holder's name becomes the company and the
    // real company becomes a holder.
    private const string CompanyLabels = "naam (?:van de )?vennootschap|statutaire naam"
        + "|vennootschap|naam rechtspersoon|rechtspersoon";

    /// <summary>
    /// True when the line opens with one of the company labels.
    /// </summary>
    private static bool IsCompanyLabel(string line) => Value(line, CompanyLabels) != null;

    /// <summary>
    /// Carriage returns are removed so both line-ending styles split alike, and empty lines are
    /// dropped.
    /// </summary>
    private static List<string> Lines(string text)
        => (text ?? "").Replace("\r", "", StringComparison.Ordinal).Split('\n')
            .Select(line => line.Trim()).Where(line => line.Length > 0).ToList();

    // BSN and SoFi-number lines are skipped, never read.
    private static bool SensitiveLine(string line)
        => Regex.IsMatch(line, @"(?i)\b(?:bsn|burgerservicenummer|sofi-?nummer|sofinummer)\b",
            RegexOptions.None, Timeout);

    /// <summary>
    /// The label text is spliced into the pattern as alternatives, matched case-insensitively at
    /// the line start with a word boundary, then an optional ":" or "-".
    /// </summary>
    private static string? Value(string? line, string? label)
    {
        var match = Regex.Match(line ?? "", $@"(?i)^\s*(?:{label})\b\s*[:\-]?\s*(?<v>.*)$",
            RegexOptions.CultureInvariant, Timeout);
        if (!match.Success)
            return null;
        // A run of three or more spaces or a tab ends this column's value.
        var value = match.Groups["v"].Value;
        // Example: "Naam: A. de Vries    Aantal: 50" gives "A. de Vries", since the four-space run
        // ends the column; an empty value gives null.
        var column = Regex.Match(value, @"\s{3,}|\t", RegexOptions.None, Timeout);
        value = (column.Success ? value[..column.Index] : value).Trim();
        return value.Length == 0 ? null : value;
    }

    /// <summary>
    /// Examples: "Pandrecht: nee" is false, "Pandrecht: ja" is true, and "Aandelen verpand aan
    /// bank" is true, since no label starts that line and no negation appears in it.
    /// </summary>
    private static bool Marked(string line, string label)
    {
        if (!Regex.IsMatch(line, $@"(?i)\b(?:{label})\b", RegexOptions.None, Timeout))
            return false;
        var value = Value(line, $@"(?:(?:geen |zonder )?(?:{label}))");
        // A line opening with "geen" or "zonder" is never a marking.
        if (Regex.IsMatch(line, @"(?i)^\s*(?:geen|zonder)\b",
            RegexOptions.None, Timeout))
            return false;
        // An explicit negative ("nee", "geen", "n.v.t.") on the value or anywhere in the
        // line is not a marking.
        return value is not null
            ? !Regex.IsMatch(value, @"(?i)^(?:nee|geen|n\.?v\.?t\.?|-|–|niet)\b?",
                RegexOptions.None, Timeout)
            : !Regex.IsMatch(line, @"(?i)\b(?:nee|geen|n\.?v\.?t\.?)\b",
                RegexOptions.None, Timeout);
    }

    /// <summary>
    /// The number is eight digits in pairs, optionally split by a space or dot, after a KvK or
    /// register label; its digits are passed on to NormalizeKvk.
    /// </summary>
    private static string? Kvk(string line)
    {
        var match = KvkLinePattern().Match(line);
        return match is null || !match.Success ? null : DutchNumbers.NormalizeKvk(match.Groups["n"].Value);
    }

    /// <summary>
    /// Only lines mentioning "geplaatst", "uitgegeven" or "totaal aantal" are searched; e.g.
    /// "Totaal aantal: 1.000 aandelen" gives 1000.
    /// </summary>
    static long? IssuedShares(string line)
    {
        // "Het geplaatste kapitaal bedraagt 100 aandelen" and "Er zijn X gewone aandelen
        // geplaatst/uitgegeven" both carry the issued number of shares.
        var issued = Regex.IsMatch(line, "(?i)geplaatst|uitgegeven|totaal aantal", RegexOptions.None, Timeout)
            ? SharesCountPattern().Match(line) : null;
        return issued is not null && issued.Success ? Number(issued.Groups["n"].Value) : null;
    }

    private static long? Number(string value)
    {
        // The first alternative reads dotted thousands ("12.500" is 12500). The second takes plain
        // digits that are not part of a decimal and not followed by a percent sign, so "25%" alone
        // gives nothing. Zero gives null.
        var match = Regex.Match(value, @"(?<!\d)\d{1,3}(?:\.\d{3})+(?!\d)|(?<![\d.,])\d+(?![\d,]*%)",
            RegexOptions.None, Timeout);
        return match.Success && long.TryParse(match.Value.Replace(".", "", StringComparison.Ordinal),
            NumberStyles.None, CultureInfo.InvariantCulture, out var number) && number > 0 ? number : null;
    }

    private static decimal? Percent(string value)
    {
        var match = PercentPattern().Match(value);
        return match is not null && match.Success ? ParseDecimal(match.Groups["p"].Value) : null;
    }

    /// <summary>
    /// A comma is read as the decimal point; values outside 0 to 100 give null.
    /// </summary>
    private static decimal? ParseDecimal(string value)
        => decimal.TryParse(value.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var d)
            && d is >= 0 and <= 100
            ? d : null;

    // Some extracts have no company key; take the name from the register title
    // or from the line right after it.
    private static string? TitleCompany(List<string> lines, string title)
    {
        // Only the first eight lines are searched. A title followed by an organisation name of
        // three or more characters gives that name; otherwise the next line is used when it looks
        // like an organisation and has no colon, which would mark a labelled field.
        for (int index = 0; index < Math.Min(lines.Count, 8); index++)
        {
            var match = Regex.Match(lines[index], $@"(?i)^{title}\s*(?:van|of|:|-)?\s*(?<n>.*)$",
                RegexOptions.None, Timeout);
            if (!match.Success) continue;
            var name = match.Groups["n"].Value.Trim();
            if (name.Length > 2 && KvkExtractParser.LooksLikeOrganisation(name)) return name;
            if (index + 1 < lines.Count && KvkExtractParser.LooksLikeOrganisation(lines[index + 1])
                && !lines[index + 1].Contains(':', StringComparison.Ordinal))
                return lines[index + 1];
        }
        return null;
    }

    private static string? Clean(string? value)
    {
        // Trimming strips the final period of "B.V.", so it is added back: "Alpha B.V." becomes
        // "Alpha B.V" and then "Alpha B.V." again. Results are capped at 200 characters.
        var cleaned = value is null ? null : Regex.Replace(value, @"\s+", " ",
            RegexOptions.None, Timeout).Trim(' ', ',', ';', ':', '.', '-');
        if (cleaned is not null && Regex.IsMatch(cleaned, @"(?i)\b[BN]\.V$",
            RegexOptions.None, Timeout))
            cleaned += ".";
        return string.IsNullOrWhiteSpace(cleaned) ? null : cleaned.Length > 200 ? cleaned[..200] : cleaned;
    }

    /// <summary>
    /// Example: a 150-character capital text becomes its first 120 characters, trailing spaces
    /// trimmed, plus an ellipsis.
    /// </summary>
    private static string? Limit(string? value, int max)
        => value is not null && value.Length > max ? value[..max].TrimEnd() + "…" : value;

    private static string Fold(string text)
    {
        var builder = new StringBuilder(text.Length);
        // Decomposing and dropping non-spacing marks turns "coöperatie" into "cooperatie"; every
        // whitespace character becomes a space and runs of spaces collapse to one.
        var decomposed = text.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        for (int index = 0; index < decomposed.Length; index++)
        {
            var symbol = decomposed[index];
            if (CharUnicodeInfo.GetUnicodeCategory(symbol) != UnicodeCategory.NonSpacingMark)
                builder.Append(char.IsWhiteSpace(symbol) ? ' ' : symbol);
        }
        return Regex.Replace(builder.ToString(), @" {2,}", " ", RegexOptions.None, Timeout);
    }

    // --- patterns -----------------------------------------------------------------

    [GeneratedRegex(@"(?i)^\s*(?:aandeelhouder|houder van aandelen)(?:\s*(?:nr\.?|nummer)?\s*\d{1,3}\s*[:.]?|\s*:|\s*$)\s*(?<rest>.*)$", RegexOptions.None, 1000)]
    private static partial Regex HolderStartPattern();

    /// <summary>
    /// The optional number after the UBO label may have no digits at all, so a bare "UBO" line also
    /// opens a block.
    /// </summary>
    [GeneratedRegex(@"(?i)^\s*(?:uiteindelijk belanghebbende|ubo)\b(?![-\s]*(?:register|sinds\b))\s*(?:nr\.?|nummer)?\s*\d{0,3}\s*(?<rest>.*)$", RegexOptions.None, 1000)]
    private static partial Regex UboStartPattern();

    [GeneratedRegex(@"(?i)\b(?:kvk|k\.v\.k\.|kamer van koophandel|handelsregister)(?:[ -]?(?:nummer|nr\.?|no\.?))?\s*[:.]?\s*(?<n>\d{2}[ .]?\d{2}[ .]?\d{2}[ .]?\d{2})(?!\d)", RegexOptions.None, 1000)]
    private static partial Regex KvkLinePattern();

    [GeneratedRegex(@"(?i)(?<n>\d{1,3}(?:\.\d{3})+|\d+)\s+(?:gewone\s+|geplaatste\s+)?aandelen", RegexOptions.None, 1000)]
    private static partial Regex SharesCountPattern();

    /// <summary>
    /// Up to three digits with one or two decimals, followed by "%" with optional space.
    /// </summary>
    [GeneratedRegex(@"(?<p>\d{1,3}(?:[.,]\d{1,2})?)\s*%", RegexOptions.None, 1000)]
    private static partial Regex PercentPattern();

    [GeneratedRegex(@"(?i)(?:genummerd|nummers?|nrs?\.?)\s*:?\s*\d+\s*(?:t/m|tot en met|-|–)\s*\d+", RegexOptions.None, 1000)]
    private static partial Regex NumbersPattern();

    /// <summary>
    /// The name must start with a letter, contain no digits or colons, and be separated from the
    /// share count by at least two spaces; the bracketed percentage is optional.
    /// </summary>
    [GeneratedRegex(@"^(?<name>\p{L}[^\d:\n]{2,80}?)\s{2,}(?<shares>\d{1,3}(?:\.\d{3})+|\d+)\s*(?:aandelen)?(?:\s+\(?(?<pct>\d{1,3}(?:[,.]\d{1,2})?)\s*%\)?)?\s*$", RegexOptions.None, 1000)]
    private static partial Regex TableRowPattern();

    /// <summary>
    /// The low bound may omit its percent sign; the high bound must carry one.
    /// </summary>
    [GeneratedRegex(@"(?i)meer dan\s*(?<low>\d{1,3}(?:[.,]\d+)?)\s*%?\s*(?:tot en met|t/m|tot|-)\s*(?<high>\d{1,3}(?:[.,]\d+)?)\s*%", RegexOptions.None, 1000)]
    private static partial Regex BandPattern();

    [GeneratedRegex(@"(?i)\b(?:de vennootschap|de stichting|de vereniging|de co[öo]peratie|zij|hij)\s+draagt\s+de\s+naam\s*:?\s*(?<n>[^;\n]{2,160})", RegexOptions.None, 1000)]
    private static partial Regex NamePattern();

    /// <summary>
    /// The seat is one capitalised word, or two joined by a space, "aan de", "aan den" or "op".
    /// </summary>
    [GeneratedRegex(@"(?i)(?:heeft\s+(?:haar|zijn)\s+(?:statutaire\s+)?zetel\s+(?:te|in)|statutaire\s+zetel\s*:?\s*(?:te|in)?|is\s+gevestigd\s+te)\s+(?:de\s+gemeente\s+)?(?<c>\p{Lu}[\p{L}'\-]+(?:\s+(?:aan\s+(?:de|den)\s+|op\s+)?\p{Lu}[\p{L}'\-]+)?)", RegexOptions.None, 1000)]
    private static partial Regex SeatPattern();

    /// <summary>
    /// Matches the "voor mij, &lt;name&gt;, notaris" phrasing, allowing a "mr." title and the
    /// kandidaat- or toegevoegd variants.
    /// </summary>
    [GeneratedRegex(@"(?i)voor\s+mij\s*,?\s+(?<n>(?:mr\.?\s+)?\p{Lu}[^,;\n]{2,80}?)\s*,\s*(?:kandidaat-|toegevoegd\s+)?notaris\b", RegexOptions.None, 1000)]
    private static partial Regex NotaryPattern();

    /// <summary>
    /// Built on each call rather than generated because the kapitaal kind is spliced into the
    /// pattern; the value ends at ". ", ";" or the end.
    /// </summary>
    private static Regex CapitalPattern(string kind)
        => new(@"(?i)\bhet\s+" + kind + @"\s+kapitaal\s+(?:van\s+de\s+vennootschap\s+)?(?:bedraagt|is)\s+(?<v>[^.;]{2,160}?)(?:\.\s|;|$)",
            RegexOptions.None, Timeout);

    [GeneratedRegex(@"(?i)\b(?:aandelen\s+[A-Z](?![\p{L}])|prioriteitsaandelen|preferente\s+aandelen|cumulatief\s+preferente\s+aandelen|stemrechtloze\s+aandelen|winstrechtloze\s+aandelen)", RegexOptions.None, 1000)]
    private static partial Regex ClassPattern();

    /// <summary>
    /// Shared timeout for the runtime-built patterns; the generated ones carry 1000 ms of their
    /// own.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(1);

    /// <summary>
    /// The position in this array plus one is the month number WordsDate uses.
    /// </summary>
    private static readonly string[] Months =
    [
        "januari", "februari", "maart", "april", "mei", "juni",
        "juli", "augustus", "september", "oktober", "november", "december",
    ];

    /// <summary>
    /// Built once when the class is first used and only read afterwards.
    /// </summary>
    private static readonly Dictionary<string, int> NumberWords = BuildNumberWords();
}
