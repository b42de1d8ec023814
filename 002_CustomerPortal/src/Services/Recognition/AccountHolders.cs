using System.Text.RegularExpressions;

namespace CustomerPortal.Services.Recognition;

/// <summary>
/// The account-holder line of a Dutch bank statement (Dutch: "tenaamstelling"). A statement states it
/// with a label ("<c>Houder(s) rekening</c>", "Naam klant", "Tenaamstelling") or as a name above its
/// own street address. It is the bank's own statement of who holds the account and is taken as written.
/// </summary>
public static partial class AccountHolders
{
    /// <summary>The holder's name as the statement states it, or <c>null</c>.</summary>
    public static AccountHolderRead? Read(string text, string? iban = null)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        // Labels are looked for in the scoped lines only, but the address block is always read
        // from the whole text, since the address heads the page outside any account's section.
        var scoped = CustomerPortal.Services.Tax.BusinessAccounts.Scope(text, iban) ?? lines;

        var labelled = Labelled(scoped);
        if (labelled is not null) return labelled;

        var block = AddressBlock(lines);
        if (block is not null) return block;

        // With no scope found, scoped is the full line list and the labelled pass already read
        // every line, so a second pass over all lines would find nothing new.
        if (scoped.Count == lines.Count) return null;

        // Outside the scoped lines a label is accepted only when every labelled line on the page
        // gives the same holder; differing holders return null rather than picking one.
        var anywhere = Enumerable.Range(0, lines.Count).Select(i => LabelledAt(lines, i))
            .OfType<AccountHolderRead>().ToList();
        return anywhere.Count > 0 && anywhere.Select(r => r.Display).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1
            ? anywhere[0] : null;
    }

    /// <summary>The names on one account-holder line, with what the line runs beyond them with —
    /// account number, amount, date — cut off. A "h.o.d.n." clause gives the person before it and
    /// the company they trade as after it.</summary>
    public static IReadOnlyList<HolderName>? ParseNames(string? value)
    {
        var s = Cut(value);
        // A single character after cutting is no name.
        if (s.Length < 2) return null;

        var names = new List<HolderName>();
        var h = Hodn().Match(s);
        if (h.Success)
        {
            // Before the clause a person, after it the company they trade as.
            var person = Person(s[..h.Index]);
            if (person is not null) names.Add(person);
            // Forced, because the part after the clause is a company by its position even without
            // a legal form.
            var company = Company(s[(h.Index + h.Length)..], force: true);
            if (company is not null) names.Add(company);
            return names.Count == 0 ? null : names;
        }

        // A salutation opens a person's line, never a company's.
        if (!Salutation().IsMatch(s) && Company(s) is { } whole) return [whole];

        foreach (var part in Split(s))
        {
            // Within a split line a part already taken by a company is never also read as a
            // person; a person repeated on the line is kept once.
            if (Company(part) is { } one) names.Add(one);
            else if (Person(part) is { } member && names.All(r => !string.Equals(r.Name, member.Name, StringComparison.OrdinalIgnoreCase)))
                names.Add(member);
        }
        return names.Count == 0 ? null : names;
    }

    /// <summary>The first line naming the account's holder, and the names on it.</summary>
    private static AccountHolderRead? Labelled(IReadOnlyList<string> lines)
    {
        for (var i = 0; i < lines.Count; i++)
            if (LabelledAt(lines, i) is { } read) return read;
        return null;
    }

    /// <summary>The holder named by a label on line <paramref name="i"/>: the names after the label,
    /// and those on up to three following lines. Another label or a line with no name ends the run.</summary>
    private static AccountHolderRead? LabelledAt(IReadOnlyList<string> lines, int i)
    {
        var line = lines[i];
        var m = LabelAnywhere().Match(line);
        // A label anywhere on the line, else one at its start.
        if (!m.Success) m = LabelAtStart().Match(line);
        if (!m.Success) return null;

        // A plural label runs on over the following lines; a singular one takes at most one more.
        var plural = m.Value.Contains("houders", StringComparison.OrdinalIgnoreCase) || m.Value.Contains("(s)", StringComparison.Ordinal);
        var names = ParseNames(line[(m.Index + m.Length)..])?.ToList();
        var used = new List<string> { line };

        // A singular label that already gave a name stops here; one with no name after it may take
        // its name from the next line, and a plural one reads on for up to three lines.
        for (var k = i + 1; k < lines.Count && (k <= i + 3) && (names is null || plural); k++)
        {
            if (LabelAnywhere().IsMatch(lines[k]) || LabelAtStart().IsMatch(lines[k])) break;
            var more = ParseNames(lines[k]);
            if (more is null) break;
            names ??= [];
            // Names repeated on a later line are dropped, compared without regard to case.
            names.AddRange(more.Where(n => names.All(x => !string.Equals(x.Name, n.Name, StringComparison.OrdinalIgnoreCase))));
            used.Add(lines[k]);
            // A singular label that had no name after it takes exactly one following line.
            if (!plural) break;
        }

        return names is { Count: > 0 }
            ? new AccountHolderRead(names, Clip(string.Join(" / ", used)), "label") : null;
    }

    /// <summary>A name above its own street address and postcode, with no label. Up to three lines
    /// above the street are read; a bank's own line or a line with no name ends the block.</summary>
    private static AccountHolderRead? AddressBlock(IReadOnlyList<string> lines)
    {
        // Starts at the second line because a name must stand above the street, and looks at the
        // first 30 lines only, where the postal address sits.
        for (var i = 1; i < Math.Min(lines.Count, 30); i++)
        {
            var line = lines[i];
            // Street and postcode on one line, or a street line over a postcode line.
            if (!StreetWithPostcode().IsMatch(line) && !(StreetLine().IsMatch(line) && i + 1 < lines.Count && PostcodeLine().IsMatch(lines[i + 1]))) continue;

            var names = new List<HolderName>();
            var used = new List<string>();
            // Reads upward from the line just above the street, at most three lines, so names are
            // inserted at the front to keep the page's order.
            for (var k = i - 1; k >= 0 && k >= i - 3; k--)
            {
                // An attention line ("T.a.v.") is skipped.
                if (Tav().IsMatch(lines[k])) continue;
                // The bank's own name heads the block.
                if (BankLine(lines[k])) break;
                var n = ParseNames(lines[k]);
                if (n is null) break;
                // Further up, a line with no salutation and no initials that names no company
                // ends the block.
                if (k < i - 1 && !Salutation().IsMatch(lines[k]) && !InitialsFirst().IsMatch(lines[k])
                    && n.All(x => x.Kind != HolderKind.Company))
                    break;
                names.InsertRange(0, n.Where(x => names.All(r => !string.Equals(r.Name, x.Name, StringComparison.OrdinalIgnoreCase))));
                used.Insert(0, lines[k]);
            }
            if (names.Count > 0)
                return new AccountHolderRead(names, Clip(string.Join(" / ", used)), "address");
        }
        return null;
    }

    /// <summary>A line naming a bank is a statement's heading or an instruction, never an account
    /// holder's.</summary>
    private static bool BankLine(string line)
    {
        // Padding with spaces lets the bank names match as whole words at the line's start and
        // end; "sns" inside another word does not count.
        var lower = " " + line.ToLowerInvariant() + " ";
        return BankWord().IsMatch(line) || Banks.Any(b => lower.Contains(" " + b + " ", StringComparison.Ordinal));
    }

    /// <summary>The separate holders on one line, split at the joint separators ("en", "en/of",
    /// "&amp;", "/", ";"), and further at commas where every part has two words or more.</summary>
    private static IEnumerable<string> Split(string value)
    {
        var parts = JointSeparator().Split(value).Select(p => p.Trim(' ', ',', ';')).Where(p => p.Length > 0).ToList();
        foreach (var p in parts)
        {
            var commas = p.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Commas split only when each part has two words or more, so "Vries, J." stays one
            // surname-first name while "Jan Jansen, Piet Pietersen" becomes two holders.
            if (commas.Length > 1 && commas.All(c => c.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= 2))
                foreach (var c in commas) yield return c;
            else yield return p;
        }
    }

    /// <summary>The line without what a statement runs beyond the name with — a leading account
    /// number, an IBAN, an amount, a date, a wide gap or a column separator.</summary>
    private static string Cut(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        // Tabs become column separators so CutAt ends the name at the first tab.
        var s = LeadingNumber().Replace(value.Replace('\t', '|'), "");
        var cut = CutAt().Match(s);
        // Trims the punctuation left behind, e.g. "J. Jansen: NL.." becomes "J. Jansen".
        return (cut.Success ? s[..cut.Index] : s).Trim(' ', ':', ',', ';', '-', '|');
    }

    /// <summary>A company's name: one with a legal form at its end or a company word, or any name
    /// when forced; never a bank's line nor one with a statement's own words.</summary>
    private static HolderName? Company(string text, bool force = false)
    {
        // Whitespace runs are collapsed before the length and letter checks, so the 100-character
        // limit counts single spaces.
        var s = System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ", RegexOptions.None, TimeSpan.FromSeconds(1)).Trim(' ', ',', ';', ':', '-');
        // Any digit rules out a company, so a name with a number in it is never read as one.
        if (s.Length < 3 || s.Length > 100 || s.Count(char.IsLetter) < 3 || Digits().IsMatch(s)) return null;
        // Unforced, a company needs a legal form or a company word.
        if (!force && !LegalFormAtEnd().IsMatch(s) && !CompanyWord().IsMatch(s)) return null;
        return BankLine(s) || Generic(s) ? null : new HolderName(Tidy(s), HolderKind.Company);
    }

    /// <summary>A person's name, by its shape: salutations and a trailing "e.a."/"c.s." come off;
    /// digits, an e-mail address, a statement's own words, a bank and more than seven words rule it
    /// out. A family salutation makes it a family holding.</summary>
    private static HolderName? Person(string text)
    {
        var s = System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ", RegexOptions.None, TimeSpan.FromSeconds(1)).Trim(' ', ',', ';', ':', '-', '(', ')');
        // A dot after a capital ends an initial ("A.B.de Vries").
        s = System.Text.RegularExpressions.Regex.Replace(s, @"(?<=\p{Lu}\.)(?=\p{L}{2,})", " ", RegexOptions.None, TimeSpan.FromSeconds(1));
        var family = false;
        // Several salutations may be stacked ("Dhr. Ir. J. Jansen"); all come off, and any one of
        // them being "Fam" marks a family.
        while (Salutation().Match(s) is { Success: true } title)
        {
            // "Fam." names a family holding (Dutch: "familierekening").
            family |= title.Value.Trim().StartsWith("fam", StringComparison.OrdinalIgnoreCase);
            s = s[title.Length..].TrimStart(' ', ',');
        }
        s = Trailing().Replace(s, "").Trim(' ', ',');
        // A trailing dot after a lower-case letter ends a sentence, not an initial, so it goes;
        // "J. Jansen." becomes "J. Jansen".
        if (s.Length > 1 && s[^1] == '.' && char.IsLower(s[^2])) s = s[..^1];
        if (s.Length < 2 || s.Length > 80 || Digits().IsMatch(s) || s.Contains('@') || Generic(s) || BankLine(s)) return null;

        var words = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 7 || words.Any(w => !NameWord().IsMatch(w))) return null;

        // With a comma the surname comes first ("Jansen, J."), otherwise it is the last word.
        var surname = s.Contains(',') ? s[..s.IndexOf(',')].Trim() : words[^1];
        // The surname's last word must open with a letter, so a name ending in an initial such as
        // "'t" alone is refused.
        if (surname.Count(char.IsLetter) < 2 || !char.IsLetter(surname.Split(' ')[^1][0])) return null;
        // A family salutation is enough for a single word ("Fam. Jansen"); a person needs at least
        // two words.
        return family ? new HolderName("Fam. " + Tidy(s), HolderKind.Family)
             : words.Length < 2 ? null
             : new HolderName(Tidy(s), HolderKind.Person);
    }

    /// <summary>
    /// A word from the statement's own vocabulary anywhere in the normalised text rules out the
    /// whole name.
    /// </summary>
    private static bool Generic(string t) => CustomerPortal.Services.Tax.ChildNames.Normalise(t).Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(GenericWords.Contains);

    /// <summary>Title case for a statement's all-caps holder line; a name already in mixed case stays
    /// as written, with a lone capital before the last word given its dot. A legal-form word is left
    /// as it is; short words without vowels become initials, and name prefixes go lower case.</summary>
    public static string Tidy(string name)
    {
        var t = System.Text.RegularExpressions.Regex.Replace(name.Trim(), @"\s+", " ", RegexOptions.None, TimeSpan.FromSeconds(1));
        // Any lower-case letter means the name is already in mixed case and only lone capitals get
        // their dot; only an all-caps line is recased.
        if (t.Any(char.IsLower))
        {
            var keep = t.Split(' ');
            // The last word is never given a dot, so a one-letter surname stays as written.
            for (var k = 0; k < keep.Length - 1; k++)
                if (keep[k].Length == 1 && char.IsUpper(keep[k][0])) keep[k] += ".";
            return string.Join(' ', keep);
        }
        var words = t.Split(' ');
        var nl = System.Globalization.CultureInfo.GetCultureInfo("nl-NL");
        for (var i = 0; i < words.Length; i++)
        {
            var w = words[i];
            var letters = w.Where(char.IsLetter).ToArray();
            if (!LegalFormWord().IsMatch(w))
            {
                // Initials: up to four letters with dots, or up to three without vowels, before the
                // last word.
                if (i < words.Length - 1 && letters.Length > 0 && !(w.Length > 1 && ChildNamesPrefixes.Contains(w.ToLowerInvariant())) && (w.Contains('.') ? letters.Length <= 4 : letters.Length <= 3 && !letters.Any(c => "AEIOUY".Contains(c))))
                    words[i] = string.Concat(letters.Select(c => c + "."));
                else if (i < words.Length - 1 && ChildNamesPrefixes.Contains(w.ToLowerInvariant()))
                    words[i] = w.ToLowerInvariant();   // "van der V." is one name, its first part small
                else words[i] = string.Join('-', w.Split('-').Select(p => p.Length == 0 ? p : char.ToUpper(p[0], nl) + p[1..].ToLower(nl)));
            }
        }
        return string.Join(' ', words);
    }

    /// <summary>A holder line is kept to 200 characters at the most.</summary>
    private static string Clip(string s) => s.Length > 200 ? s[..200] : s;

    // "Ten name van", "op naam van", "tenaamstelling", "t.n.v." and "tnv" — anywhere on a line.
    [GeneratedRegex(@"(?i)\b(?:ten\s*na{1,2}(?:m|rn|nm)e?\s*van|op\s+na{1,2}(?:m|rn)e?\s+van|tenaamstelling|t\s?\.\s?n\s?\.\s?v\b\.?|tnv\b\.?)\s*:?\s*", RegexOptions.None, 1000)]
    private static partial Regex LabelAnywhere();
    // "Houder(s)", "Rekeninghouder(s)", "Naam klant", "Naam", "Klant(naam)", "Cliënt(naam)" — at a
    // line's start only.
    [GeneratedRegex(@"(?i)^(?:naam\s+)?(?:reken[il1]n[gq]\s*)?houders?(?:\s*\(s\))?(?![\p{L}])\s*:?\s*|^(?:naam\s+(?:klant|cli[eë]nt)|naam|klant(?:naam)?|cli[eë]nt(?:naam)?)(?![\p{L}])\s*:?\s*", RegexOptions.None, 1000)]
    private static partial Regex LabelAtStart();
    // What a holder line runs beyond the name with: an IBAN, an amount, a date, a wide gap, a column
    // separator or a number's own label.
    [GeneratedRegex(@"(?i)\b[A-Z]{2}\s?\d{2}\s?[A-Z]{4}|€|\bEUR\b|\d+[.,]\d{2}\b|\d{1,2}[-./]\d{1,2}[-./]\d{2,4}|\s{3,}|\||\b(?:IBAN|rekeningnummer|rekening\s*nr|klantnummer|BSN|burgerservicenummer)\b", RegexOptions.None, 1000)]
    private static partial Regex CutAt();
    // "en", "en/of", "e/o", "of", "&", "+", "/" and ";" between joint holders.
    [GeneratedRegex(@"(?i)\s+(?:en\s*/\s*of|e\s*/\s*o|en|of|&|\+|/)\s+|\s*;\s*", RegexOptions.None, 1000)]
    private static partial Regex JointSeparator();
    // "h.o.d.n." / "handelend onder de naam": a person trading under a company's name.
    [GeneratedRegex(@"(?i)\s+h\.?\s?o\.?\s?d\.?\s?n\.?\s+|\s+handelend\s+onder\s+de\s+naam\s+", RegexOptions.None, 1000)]
    private static partial Regex Hodn();
    // Salutations and titles that open a person's name.
    [GeneratedRegex(@"(?i)^(?:de\s+heer|heer|mevrouw|mevr\.?|mw\.?|mej\.?|dhr\.?|hr\.?|fam(?:ilie|\.)?|ir\.|ing\.|drs\.|dr\.|mr\.|prof\.|bc\.)(?=\s|$)\s*", RegexOptions.None, 1000)]
    private static partial Regex Salutation();
    // A trailing "e.a." (en anderen), "c.s." or "i.o." (in oprichting).
    [GeneratedRegex(@"(?i)\s+(?:e\.?\s?a\.?|c\.?\s?s\.?|i\.?\s?o\.?)\s*$", RegexOptions.None, 1000)]
    private static partial Regex Trailing();
    // A legal form ending the name (B.V., N.V., V.O.F., C.V.), optionally "i.o.".
    [GeneratedRegex(@"(?i)(?:^|\s)(?:b\.?\s?v\.?|n\.?\s?v\.?|v\.?\s?o\.?\s?f\.?|c\.?\s?v\.?)(?:\s+i\.?\s?o\.?)?\s*$", RegexOptions.None, 1000)]
    private static partial Regex LegalFormAtEnd();
    // A legal-form word on its own.
    [GeneratedRegex(@"(?i)^(?:b\.?v\.?|n\.?v\.?|v\.?o\.?f\.?|c\.?v\.?|i\.?o\.?)$", RegexOptions.None, 1000)]
    private static partial Regex LegalFormWord();
    // "Holding", a foundation, association or co-operative opening the name, a "beheer" company.
    [GeneratedRegex(@"(?i)\bholding\b|^(?:stichting|vereniging|co[öo]peratie|cooperatie|maatschap|kerkgenootschap)\b|\bbeheer\s*(?:b\.?\s?v|maatschappij)", RegexOptions.None, 1000)]
    private static partial Regex CompanyWord();
    /// <summary>
    /// "N.V." at a line's end counts as a bank's line too, so any line ending in it is refused as a
    /// holder by Person and Company.
    /// </summary>
    [GeneratedRegex(@"(?i)\bbank\b|\bbanking\b|\bN\.V\.\s*$", RegexOptions.None, 1000)]
    private static partial Regex BankWord();

    // A line opening with initials.
    [GeneratedRegex(@"^\p{Lu}\.?(?:\s?\p{Lu}\.)*\s+\S", RegexOptions.None, 1000)]
    private static partial Regex InitialsFirst();
    // An attention line ("T.a.v.").
    [GeneratedRegex(@"(?i)^t\.?\s?a\.?\s?v\.?\b", RegexOptions.None, 1000)]
    private static partial Regex Tav();

    [GeneratedRegex(@"\d", RegexOptions.None, 1000)]
    private static partial Regex Digits();
    // A leading IBAN or account number.
    [GeneratedRegex(@"^\s*(?:[A-Z]{2}\s?\d{2}(?:\s?[A-Z0-9]{4}){3,4}(?:\s?[A-Z0-9]{1,2})?|\d[\d.\s]{5,12}\d)\s*", RegexOptions.None, 1000)]
    private static partial Regex LeadingNumber();
    // One word of a name, with dots, hyphens and apostrophes ("'t").
    [GeneratedRegex(@"^[\p{L}][\p{L}.'’\-]*,?$|^'[\p{L}]+,?$", RegexOptions.None, 1000)]
    private static partial Regex NameWord();
    // A street and house number, or a PO box, on a line of its own inside an address block; the
    // postcode and town line that follows it.
    [GeneratedRegex(@"(?i)^(?:[\p{L}][\p{L}'.\- ]{1,50}?\s+[lI|]?\d[\dlIO]{0,4}(?:\s?[-/]?\s?[a-z0-9]{1,4})?|postbus\s+\d+)$", RegexOptions.None, 1000)]
    private static partial Regex StreetLine();
    /// <summary>
    /// A Dutch postcode: four digits and two letters, with or without a space.
    /// </summary>
    [GeneratedRegex(@"(?i)^\d{4}\s?[A-Z]{2}\b", RegexOptions.None, 1000)]
    private static partial Regex PostcodeLine();
    // Street, house number and postcode on one line.
    [GeneratedRegex(@"(?i)^[\p{L}][\p{L}'.\- ]{1,50}?\s+\d{1,5}\s?[a-z]?\s*,\s*\d{4}\s?[A-Z]{2}\b", RegexOptions.None, 1000)]
    private static partial Regex StreetWithPostcode();

    // Bank names as a statement header writes them
    private static readonly string[] Banks = ["abn amro", "rabobank", "sns", "asn", "regiobank", "triodos", "knab", "bunq", "volksbank", "van lanschot"];
    // A statement's own words, never a holder's name.
    private static readonly HashSet<string> GenericWords = new()
    {
        "saldo","rekening","rekeningen","betaalrekening","spaarrekening","rekeningnummer","iban","bic",
        "overzicht","jaaroverzicht","totaal","datum","periode","pagina","bedrag","omschrijving",
        "valuta","rente","bank","klantnummer","adres","postbus","nederland","afschrift","rekeningafschrift",
        "fiscaal","fiscale","januari","december",
        "spaarren","sparen","beleggen","beleggingsrekening","depot","product",
        "pas","betaalpas","creditcard","contant","storting","opname","bijschrijving","afschrijving",
        "kosten","dividend","belasting","belastingdienst","postadres","bezoekadres","telefoon","email","website",
        "uw","onze","kenmerk","betreft","nummer","type","soort","status","plaats","woonplaats","geboortedatum",
    };

    // Name prefixes ("van der", "de")
    private static readonly HashSet<string> ChildNamesPrefixes =
        ["van", "de", "der", "den", "het", "ter", "ten", "te", "in", "op", "'t", "la", "le", "du", "di", "da", "von", "zu", "vd", "v"];
}
