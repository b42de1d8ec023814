using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// Reads the text of a KvK extract (uittreksel handelsregister): the company, its establishments and the people
/// registered with it, and the pieces callers read on their own — dates, names, addresses, authority; and tells
/// an organisation's name from a person's.
/// </summary>
public static partial class KvkExtractParser
{
    /// <summary>Legal-form abbreviations, as folded words ("B.V." reads as "bv").</summary>
    private static readonly HashSet<string> LegalForms =
        ["bv", "nv", "vof", "cv", "ua", "wa", "ba", "bvba", "ltd", "gmbh", "inc", "llc", "plc", "sarl"];

    /// <summary>Words that only an organisation carries in its name.</summary>
    private static readonly HashSet<string> OrganisationWords =
        ["stichting", "vereniging", "cooperatie", "maatschap", "holding", "beheer", "groep", "group", "limited",
         "vennootschap", "fonds", "trust", "investments", "participaties"];

    /// <summary>
    /// Whether a name reads as an organisation: it carries a legal form ("Voorbeeld Holding B.V.",
    /// "Stichting X") or a word only organisations use. Case, accents and dots do not count.
    /// </summary>
    public static bool LooksLikeOrganisation(string? name) =>
        Words(name).Any(w => LegalForms.Contains(w) || OrganisationWords.Contains(w));

    /// <summary>
    /// The key a company name is compared by: folded words without the legal form, so
    /// "Voorbeeld Holding B.V." and "voorbeeld holding" share "voorbeeld holding".
    /// </summary>
    public static string CompanyKey(string? name) =>
        string.Join(' ', Words(name).Where(w => !LegalForms.Contains(w)));

    /// <summary>The words of a name: accents dropped, lower case, dots removed inside abbreviations.</summary>
    private static List<string> Words(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return [];
        var folded = new StringBuilder(text.Length);
        foreach (var c in text.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark || c == '.') continue;
            folded.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
        }
        return [.. folded.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)];
    }

    private static readonly string[] Prefixes =
        ["van", "von", "der", "den", "de", "het", "'t", "t", "ten", "ter", "te", "in", "op", "onder", "uit", "aan", "bij", "voor",
         "la", "le", "du", "di", "da", "des", "del", "dos", "el", "al"];

    private static readonly Dictionary<string, int> Months = new(StringComparer.OrdinalIgnoreCase)
    {
        ["januari"] = 1, ["jan"] = 1, ["january"] = 1, ["februari"] = 2, ["feb"] = 2, ["february"] = 2, ["maart"] = 3, ["mrt"] = 3,
        ["march"] = 3, ["april"] = 4, ["apr"] = 4, ["mei"] = 5, ["may"] = 5, ["juni"] = 6, ["jun"] = 6, ["june"] = 6,
        ["juli"] = 7, ["jul"] = 7, ["july"] = 7, ["augustus"] = 8, ["aug"] = 8, ["august"] = 8, ["september"] = 9, ["sep"] = 9,
        ["sept"] = 9, ["oktober"] = 10, ["okt"] = 10, ["october"] = 10, ["oct"] = 10, ["november"] = 11, ["nov"] = 11,
        ["december"] = 12, ["dec"] = 12,
    };

    /// <summary>The headings of the people's blocks, longest first, with the function each stands for.</summary>
    private static readonly (string Heading, ExtractRole Role)[] RoleHeadings =
    [
        ("Enig aandeelhouder", ExtractRole.SoleShareholder), ("Commanditaire vennoot", ExtractRole.LimitedPartner),
        ("Beherend vennoot", ExtractRole.Partner), ("Aandeelhouder", ExtractRole.Shareholder), ("Bestuurder", ExtractRole.Director),
        ("Eigenaar", ExtractRole.Owner), ("Vennoot", ExtractRole.Partner), ("Maat", ExtractRole.Partner),
        ("Procuratiehouder", ExtractRole.AuthorisedSignatory), ("Gevolmachtigde", ExtractRole.AuthorisedSignatory),
        ("Commissaris", ExtractRole.SupervisoryDirector), ("Functionaris", ExtractRole.Other),
    ];

    /// <summary>The old layout of an extract, before the KvK number took its place: the "Dossiernummer" header.</summary>
    public static class OldFormat
    {
        public static bool Is(string? text) =>
            text is not null && text.Contains("Dossiernummer", StringComparison.OrdinalIgnoreCase)
            && text.Contains("Kamer van Koophandel", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The extract in the text: its KvK number and names, the company's registered facts, each establishment, and
    /// everyone listed under a function heading (Bestuurder, Enig aandeelhouder, Vennoot…) with their name, birth date
    /// and place, start date, title and authority. A text without the register's markers reads with
    /// <see cref="KvkExtract.LooksLikeExtract"/> false.
    /// </summary>
    public static KvkExtract Parse(string? text)
    {
        var lines = (text ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        var kvk = Regex.Match(text ?? "", @"(?:KvK[- ]?nummer|Dossiernummer)\s*:?\s*(\d{8})", RegexOptions.IgnoreCase).Groups[1].Value;
        var looks = (text ?? "").Contains("Kamer van Koophandel", StringComparison.OrdinalIgnoreCase)
            || (text ?? "").Contains("Handelsregister", StringComparison.OrdinalIgnoreCase);

        string? Value(string label, int from = 0, int to = int.MaxValue)
        {
            for (var i = from; i < Math.Min(to, lines.Count); i++)
                if (Labelled(lines[i], label) is { } rest)
                    return rest.Length > 0 ? rest : i + 1 < lines.Count ? lines[i + 1] : null;
            return null;
        }

        // The people's blocks start at the first function heading; the company's facts stand above them.
        var firstPerson = lines.FindIndex(l => HeadingOf(l) is not null);
        var companyEnd = firstPerson < 0 ? lines.Count : firstPerson;
        var tradeNames = (Value("Handelsnamen", 0, companyEnd) ?? Value("Handelsnaam", 0, companyEnd))?
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList() ?? [];
        DateOnly? Date(string label) => Value(label, 0, companyEnd) is { } v ? ParseDate(v, out _) : null;
        var company = new KvkExtractCompany
        {
            StatutoryName = Value("Statutaire naam", 0, companyEnd),
            Name = Value("Naam onderneming", 0, companyEnd) ?? Value("Naam", 0, companyEnd),
            TradeNames = tradeNames,
            Rsin = Regex.Match(Value("RSIN", 0, companyEnd) ?? "", @"\d{9}").Value is { Length: 9 } rsin ? rsin : null,
            LegalFormText = Value("Rechtsvorm", 0, companyEnd),
            Seat = Value("Statutaire zetel", 0, companyEnd),
            DeedDate = Date("Datum akte van oprichting"),
            FoundedDate = Date("Datum oprichting"),
            StartDate = Date("Startdatum onderneming") ?? Date("Datum aanvang"),
            FirstRegistration = Date("Eerste inschrijving handelsregister"),
            EstablishedDate = Date("Datum vestiging"),
            AuthorisedCapital = Value("Maatschappelijk kapitaal", 0, companyEnd),
            IssuedCapital = Value("Geplaatst kapitaal", 0, companyEnd),
            PaidUpCapital = Value("Gestort kapitaal", 0, companyEnd),
            ActivityText = Value("Activiteiten", 0, companyEnd) ?? Value("SBI-code", 0, companyEnd),
            Employees = int.TryParse(Value("Werkzame personen", 0, companyEnd), out var employees) ? employees : null,
            VisitingAddress = Value("Bezoekadres", 0, companyEnd) is { } visit ? ParseAddress(visit) : null,
            PostalAddress = Value("Postadres", 0, companyEnd) is { } post ? ParseAddress(post) : null,
            Phone = Value("Telefoonnummer", 0, companyEnd),
            Email = Value("E-mailadres", 0, companyEnd),
            Website = Value("Internetadres", 0, companyEnd),
        };

        // Every establishment number opens one establishment, up to the next one or the people.
        var branches = new List<KvkExtractBranch>();
        var starts = Enumerable.Range(0, companyEnd).Where(i => Labelled(lines[i], "Vestigingsnummer") is not null).ToList();
        for (var n = 0; n < starts.Count; n++)
        {
            var (from, to) = (starts[n], n + 1 < starts.Count ? starts[n + 1] : companyEnd);
            branches.Add(new KvkExtractBranch
            {
                Heading = n == 0 && lines.Take(from).Any(l => l.Contains("Hoofdvestiging", StringComparison.OrdinalIgnoreCase)) ? "Hoofdvestiging" : "Vestiging",
                Vestigingsnummer = Regex.Match(Value("Vestigingsnummer", from, to) ?? "", @"\d{12}").Value is { Length: 12 } number ? number : null,
                IsMain = n == 0,
                TradeNames = (Value("Handelsnaam", from, to) ?? Value("Handelsnamen", from, to))?
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList() ?? [],
                VisitingAddress = Value("Bezoekadres", from, to) is { } branchVisit ? ParseAddress(branchVisit) : null,
                PostalAddress = Value("Postadres", from, to) is { } branchPost ? ParseAddress(branchPost) : null,
                Phone = Value("Telefoonnummer", from, to),
                Email = Value("E-mailadres", from, to),
                Website = Value("Internetadres", from, to),
                ActivityText = Value("Activiteiten", from, to),
                Since = Value("Datum vestiging", from, to) is { } since ? ParseDate(since, out _) : null,
            });
        }

        // The people: a function heading, then its person's name and facts, up to the next heading.
        var entries = new List<KvkExtractEntry>();
        for (var i = Math.Max(firstPerson, 0); firstPerson >= 0 && i < lines.Count; i++)
        {
            if (HeadingOf(lines[i]) is not { } heading) continue;
            var end = lines.FindIndex(i + 1, l => HeadingOf(l) is not null);
            if (end < 0) end = lines.Count;
            if (Value("Naam", i, end) is not { } raw) continue;
            var name = NaturalOrder(raw);
            var organisation = LooksLikeOrganisation(name);
            var (first, initials, prefix, last) = organisation ? ("", "", "", name) : SplitName(raw);
            var birth = Value("Geboortedatum en -plaats", i, end) ?? Value("Geboortedatum", i, end);
            var after = 0;
            DateOnly? born = birth is null ? null : ParseDate(birth, out after);
            var place = birth is null || born is null ? Value("Geboorteplaats", i, end) : birth[after..].Trim(' ', ',', '-');
            var authority = Value("Bevoegdheid", i, end);
            entries.Add(new KvkExtractEntry(heading.Role, lines[i], name, organisation, NullIfEmpty(first), NullIfEmpty(initials),
                NullIfEmpty(prefix), NullIfEmpty(last), born, NullIfEmpty(place),
                Value("Datum in functie", i, end) is { } since ? ParseDate(since, out _) : null,
                Value("Titel", i, end), authority, AuthorityOf(authority),
                // An organisation's own number (as the Dataservice gives it); a person has none.
                Regex.Match(string.Join("\n", lines.Skip(i).Take(end - i)), @"(?:KvK[- ]?nummer|Dossiernummer)\s*:?\s*(\d{8})", RegexOptions.IgnoreCase).Groups[1].Value)
            {
                Address = Value("Adres", i, end) is { } home ? ParseAddress(home) : null,
            });
            i = end - 1;
        }

        var statutory = company.StatutoryName;
        return new KvkExtract(kvk.Length == 8 ? kvk : null, statutory ?? company.Name ?? tradeNames.FirstOrDefault(),
            company.LegalFormText, entries, looks && kvk.Length == 8)
        {
            Company = company, Branches = branches, ExtractDate = ExtractDate(text ?? ""), IsOldFormat = OldFormat.Is(text),
        };
    }

    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>The rest of a line that starts with the label as a whole word (a colon after it allowed), else null.</summary>
    private static string? Labelled(string line, string label) =>
        line.StartsWith(label, StringComparison.OrdinalIgnoreCase) && (line.Length == label.Length || !char.IsLetter(line[label.Length]))
            ? line[label.Length..].TrimStart(':', ' ', '\t') : null;

    /// <summary>The function heading a line is: the heading alone, or followed by a date or a remark.</summary>
    private static (string Heading, ExtractRole Role)? HeadingOf(string line)
    {
        foreach (var h in RoleHeadings)
            if (Labelled(line, h.Heading) is { } rest && (rest.Length == 0 || !rest.Contains(' ') || rest.StartsWith('(') || ParseDate(rest, out _) is not null))
                return h;
        return null;
    }

    /// <summary>"Jansen, Jan Pieter" as "Jan Pieter Jansen"; a name already in that order stays as it is.</summary>
    private static string NaturalOrder(string name) =>
        name.IndexOf(',') is var comma and > 0 && !LooksLikeOrganisation(name)
            ? (name[(comma + 1)..].Trim() + " " + name[..comma].Trim()).Trim()
            : name.Trim();

    /// <summary>
    /// The first date in a text — "12-07-2014", "12.07.2014", "2014-07-12" or "12 juli 2014" (Dutch or English
    /// month, written out or short) — with where in the text it ends; null when there is none.
    /// </summary>
    public static DateOnly? ParseDate(string? text, out int end)
    {
        end = 0;
        if (string.IsNullOrWhiteSpace(text)) return null;
        var m = Regex.Match(text, @"(?<!\d)(?:(?<d>\d{1,2})[-./](?<m>\d{1,2})[-./](?<y>\d{4})|(?<y>\d{4})-(?<m>\d{2})-(?<d>\d{2})|(?<d>\d{1,2})\s+(?<name>[A-Za-z]{3,9})\.?\s+(?<y>\d{4}))(?!\d)");
        for (; m.Success; m = m.NextMatch())
        {
            var month = m.Groups["name"].Success ? Months.GetValueOrDefault(m.Groups["name"].Value) : int.Parse(m.Groups["m"].Value, CultureInfo.InvariantCulture);
            var (day, year) = (int.Parse(m.Groups["d"].Value, CultureInfo.InvariantCulture), int.Parse(m.Groups["y"].Value, CultureInfo.InvariantCulture));
            if (month is < 1 or > 12 || year < 1800 || day < 1 || day > DateTime.DaysInMonth(year, month)) continue;
            end = m.Index + m.Length;
            return new DateOnly(year, month, day);
        }
        return null;
    }

    /// <summary>The date the extract was made ("Uittreksel … vervaardigd op 12-03-2026", "…KvK op 12 maart 2026").</summary>
    public static DateOnly? ExtractDate(string text)
    {
        foreach (Match m in Regex.Matches(text ?? "", @"(?:vervaardigd|uittreksel|opgevraagd)[^\n]{0,80}?(?:\bop\b|:)\s*([^\n]{6,30})", RegexOptions.IgnoreCase))
            if (ParseDate(m.Groups[1].Value, out _) is { } date) return date;
        return null;
    }

    /// <summary>
    /// A person's name in its parts: first names, initials, surname prefix and surname. "Jansen, Jan Pieter van"
    /// and "Jan Pieter van Jansen" both give ("Jan Pieter", "J.P.", "van", "Jansen"); written initials ("J.P. de Vries")
    /// give no first names. Parts that are not there are empty.
    /// </summary>
    public static (string FirstName, string Initials, string Prefix, string LastName) SplitName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return ("", "", "", "");
        List<string> given, prefix = [];
        string last;
        if (name.IndexOf(',') is var comma and > 0)
        {
            last = name[..comma].Trim();
            given = [.. name[(comma + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries)];
            while (given.Count > 0 && Prefixes.Contains(given[^1].ToLowerInvariant())) { prefix.Insert(0, given[^1].ToLowerInvariant()); given.RemoveAt(given.Count - 1); }
        }
        else
        {
            var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            last = words[^1];
            words.RemoveAt(words.Count - 1);
            while (words.Count > 0 && Prefixes.Contains(words[^1].ToLowerInvariant())) { prefix.Insert(0, words[^1].ToLowerInvariant()); words.RemoveAt(words.Count - 1); }
            given = words;
        }
        // Written initials ("J.P.", "J. P.", a single letter) are initials, not first names.
        var written = given.Count > 0 && given.All(w => w.TrimEnd('.').Replace(".", "").Length <= 2 && w.Any(char.IsUpper));
        var first = written ? "" : string.Join(' ', given);
        var initials = written
            ? string.Concat(given.SelectMany(w => w.Split('.', StringSplitOptions.RemoveEmptyEntries)).Select(c => char.ToUpperInvariant(c[0]) + "."))
            : string.Concat(given.Where(w => w.Length > 0 && char.IsLetter(w[0])).Select(w => char.ToUpperInvariant(w[0]) + "."));
        return (first, initials, string.Join(' ', prefix), last);
    }

    /// <summary>What the authority line of a function says: alone, jointly, fully or limited; Unknown for anything else.</summary>
    public static ExtractAuthority AuthorityOf(string? text)
    {
        var t = (text ?? "").ToLowerInvariant();
        return t.Contains("beperkt") || t.Contains("limited") ? ExtractAuthority.Limited
            : t.Contains("gezamenlijk") || t.Contains("samen met") || t.Contains("jointly") ? ExtractAuthority.Joint
            : t.Contains("zelfstandig") || t.Contains("alleen") || t.Contains("solely") ? ExtractAuthority.Sole
            : t.Contains("volledig") || t.Contains("onbeperkt") || t.Contains("fully") ? ExtractAuthority.Full
            : ExtractAuthority.Unknown;
    }

    /// <summary>An establishment's visiting address, else its postal address.</summary>
    public static KvkExtractAddress? VisitingAddress(KvkExtractBranch branch) => branch.VisitingAddress ?? branch.PostalAddress;

    /// <summary>
    /// An address line in its parts: "Straat 12 A, 1234 AB Plaats" (a Dutch postcode gives the country); another
    /// form keeps only its text.
    /// </summary>
    public static KvkExtractAddress? ParseAddress(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var line = text.Trim();
        var m = Regex.Match(line, @"^(?<street>.*?\D)\s*(?<nr>\d+(?:\s*[-\w]{1,6})?)\s*,?\s+(?<pc>\d{4}\s?[A-Za-z]{2})\s+(?<city>[^,]+?)\s*(?:,\s*(?<country>.+))?$");
        if (!m.Success) return new KvkExtractAddress(line, null, null, null, null, null);
        return new KvkExtractAddress(line, m.Groups["street"].Value.Trim(' ', ','), m.Groups["nr"].Value.Trim(),
            m.Groups["pc"].Value.ToUpperInvariant().Replace(" ", "").Insert(4, " "), m.Groups["city"].Value.Trim(),
            m.Groups["country"].Success ? m.Groups["country"].Value.Trim() : "Nederland");
    }
}

