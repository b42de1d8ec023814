/*
 * Finds Dutch postal addresses, legal-form hints and company names in document text, stored facts
 * and a register extract, and stores them as a compact line format that Parse reads back. Locate
 * runs a street-first regex pass and then a postcode-first pass, skipping postcode-first matches
 * that start inside a span the first pass claimed, and dedupes results by address key up to a cap.
 * Owners reads the text just above each located address to file its key under the sender or under
 * a third party. Read gathers all of this into one BulkEvidenceData, and Serialize and Parse
 * round-trip that record through tab-separated lines with one-letter prefixes.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using CustomerPortal.Services.Recognition;

namespace CustomerPortal.Services.BulkIntake;

/// <summary>Parsed facts stored on a document, so a classification change can re-run the link.</summary>
public static partial class BulkEvidence
{
    /// <summary>
    /// MaxAddresses caps each address list; MaxLength caps the serialized string, counting one
    /// separator character per line.
    /// </summary>
    public const int MaxAddresses = 5, MaxLength = 1_000;

    /// <summary>
    /// Street, house number 1–99999 with an optional letter or dash addition, then a comma or a
    /// line break, then a postcode and an optional city. For example, "Kerkstraat 12a\n1234 AB
    /// Utrecht" gives street Kerkstraat, nr 12, add a, pc 1234, pl AB and city Utrecht. Each regex
    /// here has a 1000 ms match timeout.
    /// </summary>
    [GeneratedRegex(@"(?<street>\b[\p{Lu}'][\p{L}'.]+(?:[ \-][\p{L}'.]+){0,3})[ \t]+(?<nr>[1-9]\d{0,4})(?:[ \t]?(?<add>[A-Za-z]{1,2}\b|-[ \t]?[A-Za-z0-9]{1,4}\b))?[ \t]*(?:,[ \t]*|[ \t]*\r?\n[ \t]*)(?<pc>[1-9]\d{3})[ \t]?(?<pl>[A-Z]{2})\b(?:[ \t]+(?<city>(?:'s-)?[\p{Lu}][\p{L}'\-]+(?:[ ][\p{Lu}][\p{L}'\-]+)?))?", RegexOptions.None, 1000)]
    private static partial Regex StreetFirst();
    /// <summary>
    /// Postcode before house number; the lookahead rejects a number followed by a digit, dot, comma
    /// or a lowercase letter, so text like "1234 AB 12,50" is not read as an address.
    /// </summary>
    [GeneratedRegex(@"\b(?<pc>[1-9]\d{3})[ \t]?(?<pl>[A-Z]{2})[ \t]+(?<nr>[1-9]\d{0,4})(?:(?<add>[A-Za-z]{1,2})|-(?<add>[A-Za-z0-9]{1,4}))?(?![\d.,]|\s?[a-z])", RegexOptions.None, 1000)]
    private static partial Regex PostcodeFirst();
    /// <summary>
    /// A capitalised name of up to five words ending in a legal-form abbreviation, which must be
    /// followed by whitespace, punctuation or the end of the text.
    /// </summary>
    [GeneratedRegex(@"\b[\p{Lu}][\p{L}&'\-]+(?:[ ][\p{L}&'\-]+){0,4}[ ](?<form>B\.[ ]?V\.?|BV|N\.[ ]?V\.?|V\.[ ]?O\.[ ]?F\.?|VOF|C\.[ ]?V\.?)(?=[\s,;:)]|$)", RegexOptions.None, 1000)]
    private static partial Regex FormSuffix();
    /// <summary>
    /// A match adds a PrivateLimitedCompany hint in Read, whatever the document type.
    /// </summary>
    [GeneratedRegex(@"(?i)\b(aangifte|aanslag|voorlopige aanslag)\s+vennootschapsbelasting\b|\bvennootschapsbelasting\s+\d{4}\b", RegexOptions.None, 1000)]
    private static partial Regex Vpb();
    /// <summary>
    /// Used by Owners on the text just above an address, together with AdviserOffice.
    /// </summary>
    [GeneratedRegex(@"(?i)(?<![\p{L}])(p/a|p\.a\.|per adres|c/o|care of)(?![\p{L}])", RegexOptions.None, 1000)]
    private static partial Regex CareOf();
    [GeneratedRegex(@"(?i)\b(accountants?|accountantskantoor|administratiekantoor|boekhoud\w*|belastingadvies\w*|belastingadviseurs?|fiscalisten)\b", RegexOptions.None, 1000)]
    private static partial Regex AdviserOffice();
    [GeneratedRegex(@"(?i)\bwinst uit onderneming\b", RegexOptions.None, 1000)]
    private static partial Regex BusinessProfit();
    [GeneratedRegex(@"(?i)\b(besloten vennootschap|naamloze vennootschap|vennootschap onder firma|commanditaire vennootschap|eenmanszaak)\b", RegexOptions.None, 1000)]
    private static partial Regex LongForm();
    /// <summary>
    /// Uses the default comparer, so lookups are case-sensitive.
    /// </summary>
    public static readonly HashSet<string> PersonalTypes = new()
    {
        "income-tax-return", "income-tax-assessment", "provisional-assessment",
        "id-document", "healthcare", "allowance", "allowance-decision", "allowance-final",
        "allowance-recovery", "mortgage-statement", "pension-overview", "annual-statement",
        "payslip", "woz", "employment-contract",
    };

    /// <summary>
    /// Drops the match positions that Locate records.
    /// </summary>
    public static List<BulkAddress> FindAddresses(string? text, int max = MaxAddresses) =>
        Locate(text, max).Select(x => x.Address).ToList();

    private static List<(BulkAddress Address, int Index)> Locate(string? text, int max)
    {
        var found = new List<(BulkAddress Address, int Index)>();
        if (string.IsNullOrWhiteSpace(text))
        {
            return found;
        }
        // Spans of accepted street-first matches, used to keep the second pass from reading the
        // same address again.
        var claimed = new List<(int Start, int End)>();
        foreach (Match m in StreetFirst().Matches(text))
        {
            var street = Clean(m.Groups["street"].Value);
            var postcode = Postcode(m.Groups["pc"].Value, m.Groups["pl"].Value);
            // A postbox street or a rejected postcode leaves the span unclaimed, so the
            // postcode-first pass may still read that text.
            if (postcode is not null && !IsPostbox(street))
            {
                claimed.Add((m.Index, m.Index + m.Length));
                // The position recorded is the start of the street, which Above uses to find the
                // lines just before the address.
                Add(new BulkAddress(postcode, Number(m.Groups["nr"].Value, m.Groups["add"].Value), street,
                    City(m.Groups["city"].Value)), m.Groups["street"].Index);
            }
        }
        foreach (Match m in PostcodeFirst().Matches(text))
        {
            // Only the start of a match is tested, so a postcode-first match that begins before a
            // claimed span and overlaps it is still read.
            if (claimed.Any(t => m.Index >= t.Start && m.Index < t.End))
            {
                continue;
            }
            var postcode = Postcode(m.Groups["pc"].Value, m.Groups["pl"].Value);
            if (postcode is not null)
            {
                // Postcode-first matches carry no street or city.
                Add(new BulkAddress(postcode, Number(m.Groups["nr"].Value, m.Groups["add"].Value), null, null), m.Index);
            }
        }
        return found;

        void Add(BulkAddress a, int index)
        {
            // The first address with a given Key wins, so street-first results take precedence
            // over postcode-first ones. Once max is reached, every later address is dropped.
            if (found.Count < max && found.All(f => f.Address.Key != a.Key))
            {
                found.Add((a, index));
            }
        }
    }

    /// <summary>
    /// Returns the previous line plus the current line up to index. For "A\nB\nC" with index 4 (the
    /// C), lineStart is 4, previousStart is 2, and the result is "B\n". A missing newline gives -1
    /// + 1 = 0, so the result starts at the beginning of the text.
    /// </summary>
    private static string Above(string text, int index)
    {
        var lineStart = index <= 0 ? 0 : text.LastIndexOf('\n', index - 1) + 1;
        var previousStart = lineStart <= 1 ? 0 : text.LastIndexOf('\n', lineStart - 2) + 1;
        return text[previousStart..index];
    }

    /// <summary>
    /// Decides who an address names. Letterhead business addresses are kept only when the letterhead
    /// is the sender's own. Accountant traps, `p/a` and adviser addresses are always third-party.
    /// </summary>
    public static (List<string> Sender, List<string> ThirdParty) Owners(string? text, string sender)
    {
        var mine = new List<string>();
        var others = new List<string>();
        if (string.IsNullOrWhiteSpace(text))
        {
            return (mine, others);
        }
        // Matching below is done on these keys, not on the raw text.
        var companyKey = BulkIntakeRules.Key(sender);
        foreach (var (address, index) in Locate(text, MaxAddresses))
        {
            var above = Above(text, index);
            // A care-of marker or an adviser-office word wins over a match on the sender's name.
            if (CareOf().IsMatch(above) || AdviserOffice().IsMatch(above))
            {
                others.Add(address.Key);
            }
            else if (companyKey.Length >= 3 && (" " + BulkIntakeRules.Key(above) + " ").Contains(" " + companyKey + " ", StringComparison.Ordinal))
            {
                // The sender key must be at least 3 characters long and must appear as whole
                // space-delimited words in the key of the context. An address that matches neither
                // test goes in neither list.
                mine.Add(address.Key);
            }
        }
        return (mine, others);
    }

    /// <summary>
    /// The address is first tried as one line, "Kerkstraat 12, 1234 AB Utrecht", and then as two
    /// lines with the postcode and city on the second. Null parts are left out of the first join;
    /// in the second they become empty.
    /// </summary>
    public static BulkAddress? FromParts(string? addressLine, string? postcode, string? city) =>
        FindAddresses($"{string.Join(", ", new[] { addressLine, postcode }.Where(s => !string.IsNullOrWhiteSpace(s)))} {city}", 1).FirstOrDefault()
        ?? FindAddresses($"{addressLine}\n{postcode} {city}", 1).FirstOrDefault();

    public static string? Serialize(BulkEvidenceData data)
    {
        // The order of the lines is their priority: when MaxLength is reached, names, forms and
        // addresses are dropped before the date and the main address. Forms are written by enum
        // name, so Parse can read them back with Enum.TryParse.
        var lines = (data.ExtractDate is { } d ? new[] { $"d\t{d:yyyy-MM-dd}" } : Array.Empty<string>())
            .Concat(data.Main is { } m ? new[] { $"m\t{F(m.Postcode)}\t{F(m.HouseNumber)}\t{F(m.Street)}\t{F(m.City)}" } : Array.Empty<string>())
            .Concat(data.Postal.Select(a => $"p\t{F(a.Postcode)}\t{F(a.HouseNumber)}\t{F(a.Street)}\t{F(a.City)}"))
            .Concat(data.SenderAddresses.Select(k => "s\t" + F(k)))
            .Concat(data.ThirdParty.Select(k => "t\t" + F(k)))
            .Concat(data.Addresses.Select(a => $"a\t{F(a.Postcode)}\t{F(a.HouseNumber)}\t{F(a.Street)}\t{F(a.City)}"))
            .Concat(data.Forms.Select(f => $"f\t{f.Form}\t{F(f.Source)}"))
            .Concat(data.Names.Select(n => "n\t" + F(n)))
            .ToList();
        var kept = new List<string>();
        var length = 0;
        foreach (var line in lines)
        {
            // Stops at the first line that does not fit and tries no shorter later line. Every
            // line counts one extra character, so the joined result is at most 999 characters.
            if (length + line.Length + 1 > MaxLength)
            {
                break;
            }
            kept.Add(line);
            length += line.Length + 1;
        }
        // Null stands for nothing to store, as when the data is empty or the first line alone is
        // too long.
        return kept.Count == 0 ? null : string.Join('\n', kept);
    }

    public static BulkEvidenceData Parse(string? stored)
    {
        // Returns the shared Empty instance rather than a new record.
        if (string.IsNullOrWhiteSpace(stored))
        {
            return BulkEvidenceData.Empty;
        }
        var addresses = new List<BulkAddress>();
        var postal = new List<BulkAddress>();
        var forms = new List<BulkFormHint>();
        var names = new List<string>();
        var mine = new List<string>();
        var others = new List<string>();
        BulkAddress? main = null;
        DateOnly? date = null;
        foreach (var line in stored.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var part = line.Split('\t');
            // Lines with an unknown prefix or too few fields are skipped.
            switch (part[0])
            {
                // Final turns the empty street or city that F writes for null back into null; the
                // postcode and house number are kept as they stand.
                case "a" when part.Length >= 3:
                    addresses.Add(new BulkAddress(part[1], part[2],
                        part.Length > 3 ? Final(part[3]) : null, part.Length > 4 ? Final(part[4]) : null));
                    break;
                case "p" when part.Length >= 3:
                    postal.Add(new BulkAddress(part[1], part[2],
                        part.Length > 3 ? Final(part[3]) : null, part.Length > 4 ? Final(part[4]) : null));
                    break;
                // A form name that Enum.TryParse rejects drops the line.
                case "f" when part.Length >= 3 && Enum.TryParse<LegalForm>(part[1], out var form):
                    forms.Add(new BulkFormHint(form, part[2]));
                    break;
                case "n" when part.Length >= 2 && part[1].Length > 0:
                    names.Add(part[1]);
                    break;
                // If several m lines are present, the last one wins.
                case "m" when part.Length >= 3:
                    main = new BulkAddress(part[1], part[2],
                        part.Length > 3 ? Final(part[3]) : null, part.Length > 4 ? Final(part[4]) : null);
                    break;
                case "d" when part.Length >= 2 && DateOnly.TryParseExact(part[1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d):
                    date = d;
                    break;
                case "s" when part.Length >= 2 && part[1].Length > 0:
                    mine.Add(part[1]);
                    break;
                case "t" when part.Length >= 2 && part[1].Length > 0:
                    others.Add(part[1]);
                    break;
            }
        }
        return new BulkEvidenceData(addresses, forms, names) { Postal = postal, Main = main, ExtractDate = date, SenderAddresses = mine, ThirdParty = others };
    }

    /// <summary>
    /// Deliberately reads a stored document's own facts, so a classification change can redo the link.
    /// </summary>
    public static BulkEvidenceData Read(string? text, string? type, IReadOnlyList<DocumentFact> facts,
        Persons.KvkExtract? extract, string sender)
    {
        // Takes the first fact with the key, trimmed; a blank value counts as absent.
        string? Fact(string key) => facts.FirstOrDefault(f => f.Key == key)?.Value?.Trim() is { Length: > 0 } value ? value : null;
        var found = new List<BulkAddress>();
        var hints = new List<BulkFormHint>();
        var names = new List<string>();
        var address = FromParts(Fact("address"), Fact("postcode"), Fact("city"));
        if (address is not null)
        {
            found.Add(address);
        }
        if (Fact("legal-form") is { } taught && FormOfText(taught) is { } taughtForm)
        {
            // The same fact is marked "extract" on a kvk-extract document and "taught" on any
            // other type.
            hints.Add(new BulkFormHint(taughtForm, type == "kvk-extract" ? "extract" : "taught"));
        }
        foreach (var key in new[] { "statutory-name", "trade-name", "company-name" })
        {
            if (Fact(key) is { } n)
            {
                names.Add(n);
            }
        }
        var postal = new List<BulkAddress>();
        var extractPinned = false;
        BulkAddress? extractVisit = null;
        if (extract is not null)
        {
            var c = extract.Company;
            // Visiting addresses in this order: the main branch, the company, then the other
            // branches. Addresses whose street, or text when there is no street, looks postal are
            // skipped.
            foreach (var a in new[] { extract.MainBranch?.VisitingAddress, c.VisitingAddress }
                .Concat(extract.Branches.Where(b => b != extract.MainBranch).Select(b => b.VisitingAddress)))
            {
                if (a is not null && !Companies.LocationAddress.IsPostal(a.Street ?? a.Text)
                    && FromParts(a.Text, a.Postcode, a.City) is { } visit)
                {
                    // The first visiting address pins; the others stay pickable.
                    extractVisit ??= visit;
                    found.Add(visit);
                    extractPinned = true;
                }
            }
            // Postal addresses get no postal-street test; they feed Postal, not Addresses.
            foreach (var a in new[] { c.PostalAddress }.Concat(extract.Branches.Select(b => b.PostalAddress)))
            {
                if (a is not null && FromParts(a.Text, a.Postcode, a.City) is { } p)
                {
                    postal.Add(p);
                }
            }
            if (FormOfText(extract.LegalForm ?? c.LegalFormText) is { } legalForm)
            {
                hints.Add(new BulkFormHint(legalForm, "extract"));
            }
            // OfType drops the null names.
            names.AddRange(new[] { c.StatutoryName, c.Name, extract.CompanyName }.Concat(c.TradeNames).OfType<string>());
        }
        // The text is scanned for addresses only when the extract gave no visiting address.
        if (!extractPinned)
        {
            found.AddRange(FindAddresses(text));
        }
        var body = text ?? "";
        if (Vpb().IsMatch(body))
        {
            hints.Add(new BulkFormHint(LegalForm.PrivateLimitedCompany, "vpb"));
        }
        // Only on a return, where the label is unambiguous. Letting it through on an invoice or a bank
        // statement would read any mention of business profit as the person's own filing.
        if (type is "income-tax-return" or "income-tax-assessment" or "provisional-assessment"
            && (BusinessProfit().IsMatch(body) || Fact("profit") is not null))
        {
            hints.Add(new BulkFormHint(LegalForm.SoleProprietorship, "ib-profit"));
        }
        // Bounded to the company document types: an invoice line or a bank transfer description is
        // where the long form would misfire.
        if (type is "annual-accounts" or "vat-return" or "corporate-tax" or "kvk-extract" or null or "other"
            && LongForm().Match(body) is { Success: true } stated && FormOfText(stated.Value) is { } longForm)
        {
            hints.Add(new BulkFormHint(longForm, "text"));
        }
        var own = BulkIntakeRules.Key(sender);
        // At most 20 suffix matches are read.
        foreach (Match match in FormSuffix().Matches(body).Take(20))
        {
            var name = Clean(match.Value);
            // && binds tighter than ||: short names are always skipped, and names whose key starts
            // with the sender's key are skipped only when that key is not empty.
            if (name.Length < 4 || own.Length > 0 && BulkIntakeRules.Key(name).StartsWith(own, StringComparison.Ordinal))
            {
                continue;
            }
            names.Add(name);
            if (FormOfSuffix(match.Groups["form"].Value) is { } form)
            {
                hints.Add(new BulkFormHint(form, "name"));
            }
        }

        // DistinctBy keeps the first copy, so the fact address comes before extract addresses,
        // which come before text addresses.
        var kept = found.DistinctBy(a => a.Key).Take(MaxAddresses).ToList();
        // A register-pinned address settles ownership.
        var (senderAddresses, third) = extractPinned ? (new List<string>(), new List<string>()) : Owners(text, sender);
        // Hints are deduped by record equality on Form and Source and capped at 8. Names are
        // cleaned, kept only if at least 2 characters long, deduped without regard to case and
        // capped at 5.
        return new BulkEvidenceData(kept, hints.Distinct().Take(8).ToList(), names
            .Select(Clean).Where(n => n.Length >= 2).Distinct(StringComparer.OrdinalIgnoreCase).Take(5).ToList())
        {
            // The extract's own offices, where a company actually has them.
            Postal = postal.DistinctBy(a => a.Key).Take(MaxAddresses).ToList(),
            Main = extractVisit,
            ExtractDate = extract?.ExtractDate,
            // Only the addresses that were kept.
            SenderAddresses = senderAddresses.Where(k => kept.Any(a => a.Key == k)).ToList(),
            ThirdParty = third.Where(k => kept.Any(a => a.Key == k)).ToList(),
        };
    }

    /// <summary>Spells out the legal form a short name suffix stands for.</summary>
    public static LegalForm? FormOfName(string? name)
    {
        // Takes the first suffix match anywhere in the name, so the name must start with a
        // capitalised word for FormSuffix to match.
        var match = string.IsNullOrWhiteSpace(name) ? null : FormSuffix().Match(name);
        return match is { Success: true } ? FormOfSuffix(match.Groups["form"].Value) : null;
    }

    /// <summary>
    /// Uppercases, then removes dots and whitespace, so "b. v." becomes "BV".
    /// </summary>
    private static LegalForm? FormOfSuffix(string suffix) => Regex.Replace(suffix.ToUpperInvariant(), @"[.\s]", "") switch
    {
        "BV" => LegalForm.PrivateLimitedCompany,
        "NV" => LegalForm.PublicLimitedCompany,
        "VOF" => LegalForm.GeneralPartnership,
        "CV" => LegalForm.LimitedPartnership,
        _ => null,
    };

    /// <summary>
    /// The first check that matches wins, so "stichting administratiekantoor" gives its own value
    /// because it is tested before plain "stichting". A bare abbreviation counts only when it is
    /// the whole text.
    /// </summary>
    public static LegalForm? FormOfText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        var t = text.ToLowerInvariant();
        if (t.Contains("besloten vennootschap") || Regex.IsMatch(t, @"^\s*b\.?\s?v\.?\s*$")) return LegalForm.PrivateLimitedCompany;
        if (t.Contains("naamloze vennootschap") || Regex.IsMatch(t, @"^\s*n\.?\s?v\.?\s*$")) return LegalForm.PublicLimitedCompany;
        if (t.Contains("vennootschap onder firma") || Regex.IsMatch(t, @"^\s*v\.?\s?o\.?\s?f\.?\s*$")) return LegalForm.GeneralPartnership;
        if (t.Contains("commanditaire vennootschap") || Regex.IsMatch(t, @"^\s*c\.?\s?v\.?\s*$")) return LegalForm.LimitedPartnership;
        if (t.Contains("eenmanszaak")) return LegalForm.SoleProprietorship;
        if (t.Contains("maatschap")) return LegalForm.ProfessionalPartnership;
        if (t.Contains("stichting administratiekantoor")) return LegalForm.StichtingAdministratiekantoor;
        if (t.Contains("stichting")) return LegalForm.Foundation;
        if (t.Contains("kerkgenootschap")) return LegalForm.Kerkgenootschap;
        if (t.Contains("rederij")) return LegalForm.Rederij;
        if (t.Contains("economisch samenwerkingsverband")) return LegalForm.EESV;
        if (t.Contains("publiekrechtelijke rechtspersoon")) return LegalForm.PublicLawEntity;
        if (t.Contains("coöperatie") || t.Contains("cooperatie")) return LegalForm.Cooperative;
        if (t.Contains("vereniging")) return LegalForm.Association;
        return null;
    }

    /// <summary>
    /// Formats as "1234 AB". The letter pairs SA, SD and SS give null, and callers then skip the
    /// match.
    /// </summary>
    private static string? Postcode(string digits, string letters)
    {
        var pc = letters.ToUpperInvariant();
        return pc is "SA" or "SD" or "SS" ? null : $"{digits} {pc}";
    }

    /// <summary>
    /// The addition loses spaces and dashes and is uppercased, then joined with a dash: "12" with
    /// "- b" gives "12-B".
    /// </summary>
    private static string Number(string number, string? addition)
    {
        var compact = Regex.Replace(addition ?? "", @"[\s\-]+", "").ToUpperInvariant();
        return compact.Length == 0 ? number : number + "-" + compact;
    }

    /// <summary>
    /// Shorter than 2 characters gives null. A city with no lowercase letters is title-cased with
    /// the nl-NL culture, so "UTRECHT" becomes "Utrecht"; mixed case is kept.
    /// </summary>
    private static string? City(string? text)
    {
        var city = Clean(text);
        return city.Length < 2 ? null
            : city.Any(char.IsLower) ? city : CultureInfo.GetCultureInfo("nl-NL").TextInfo.ToTitleCase(city.ToLowerInvariant());
    }

    /// <summary>
    /// Case-insensitive, on whole words.
    /// </summary>
    private static bool IsPostbox(string street) =>
        Regex.IsMatch(street, @"(?i)\b(postbus|antwoordnummer|p\.?o\.? box)\b");

    /// <summary>
    /// Trims whitespace, then commas, semicolons, colons and dashes at either end, trims again, and
    /// collapses runs of whitespace to a single space.
    /// </summary>
    private static string Clean(string value) =>
        Regex.Replace(value.Trim().Trim(',', ';', ':', '-').Trim(), @"\s+", " ");

    // Keeps a stored field on one line: never let a tab or newline through, whatever the field holds.
    private static string F(string? v) => (v ?? "").Replace('\t', ' ').Replace('\n', ' ').Trim();

    /// <summary>
    /// Undoes F's empty string for a null field.
    /// </summary>
    private static string? Final(string v) => v.Length == 0 ? null : v;
}
