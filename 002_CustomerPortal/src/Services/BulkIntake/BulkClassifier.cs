using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.Recognition;
using CustomerPortal.Services.Uploads;

namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// The decision of the bulk intake: which file is needed and which not. Everything
/// where the next step is a doubt is a doubt — name-only documents, unknown files,
/// scans nobody can read.
/// </summary>
public static partial class BulkClassifier
{
    public const string NameTypeReason = "name_type";
    public const long SmallPictureBytes = 20L * 1024;

    /// <summary>
    /// The deterministic first step, before anything is read: an empty file, a file
    /// extension the portal cannot read at all, a small picture, a file named like an
    /// invoice. Not needed — and all of these say so themselves. A file too large to
    /// read is a doubt. Null when the file must be read.
    /// </summary>
    public static BulkVerdict? PreFilter(string fileName, long size)
    {
        // Every check in this step uses only the name and the size, so nothing is opened. The
        // order matters: a zero-byte file is reported as "empty" even when its extension is
        // unreadable or it is a picture.
        var extension = FileChecks.Extension(fileName);

        // Zero is the only size treated as empty; a file of a single byte goes on to the checks
        // below.
        if (size == 0)
            return new BulkVerdict(BulkBucket.NotNeeded, "empty");

        // This comes before the picture and size checks, so an unreadable type is never reported
        // as too large to read.
        if (!TextExtractor.CanRead(fileName))
            return new BulkVerdict(BulkBucket.NotNeeded,
                OfficeReading.IsOldFormat(fileName) ? "old_office_format" : "type_not_read");

        // Under 20 KiB (20,480 bytes) counts as small, so a picture of exactly 20,480 bytes is
        // read.
        if (TextExtractor.PictureExtensions.Contains(extension) && size < SmallPictureBytes)
            return new BulkVerdict(BulkBucket.NotNeeded, "small_picture");

        // 30 MiB is 31,457,280 bytes. This runs before the invoice-name check, so a huge file
        // named "factuur" is still a doubt rather than not needed.
        if (size > 30L * 1024 * 1024)
            return new BulkVerdict(BulkBucket.Doubt, "too_large_to_read");

        // A file named like an invoice says so, whatever is in it, so the name alone is
        // enough to leave it out. The exceptions keep real documents apart.
        var name = Path.GetFileNameWithoutExtension(fileName);
        // ImportantName wins over InvoiceName. "factuur kvk" is read, while "factuur 2024" is left
        // out. ImportantName has no word boundaries except around "id", so "kvk" inside a longer
        // word also counts.
        if (InvoiceName().IsMatch(name) && !ImportantName().IsMatch(name))
            return new BulkVerdict(BulkBucket.NotNeeded, "name_invoice");

        return null;
    }

    /// <summary>
    /// The second step, on an analysis that has been read. Pure and side-effect free:
    /// no database, no storage.
    /// </summary>
    public static BulkVerdict Decide(
        string fileName,
        RecognitionAnalysis analysis,
        BulkIntakeSettings settings,
        IReadOnlyCollection<string>? ownerNames = null)
    {
        // A document the portal does not know at all: without readable text it is a
        // doubt; otherwise it is not needed, unless its file name hints that it matters.
        if (!analysis.Type.Known)
        {
            // Fewer than 10 letters counts as no text, so a scan that yields only a page number or
            // a few stray characters stays a doubt.
            if (analysis.Extracted.OcrUnavailable ||
                TextExtractor.Letters(analysis.Extracted.Text) < 10)
                return new BulkVerdict(BulkBucket.Doubt,
                    analysis.Extracted.OcrUnavailable ? "ocr_unavailable" : "no_text");

            // The evidence is kept beside the verdict, so the decision does not have to be reopened.
            var evidence = BulkEvidence.Read(analysis.Extracted.Text, null, analysis.Type.Facts, null,
                analysis.Type.Facts.FirstOrDefault(f => f.Key == "issuer")?.Value);
            // Only unknown types reach this check, and the evidence is attached on both outcomes.
            if (!ImportantName().IsMatch(Path.GetFileNameWithoutExtension(fileName)))
                return new BulkVerdict(BulkBucket.NotNeeded, "not_recognised") { Evidence = BulkEvidence.Serialize(evidence) };

            return new BulkVerdict(BulkBucket.Doubt, "name_hint") { Evidence = BulkEvidence.Serialize(evidence) };
        }

        var result = analysis.Type;
        var text = analysis.Extracted.Text;

        // The settings give the starting bucket for the type. The checks below may only override
        // it.
        var bucket = settings.BucketFor(result.Type);
        var reason = "type";

        // A type recognised from the file name only, and not from the words in it, is a
        // doubt: a person has to open it and check.
        if (result.FromFileNameOnly)
        {
            // This replaces whatever the settings said, even Important. A name-only bank statement
            // therefore never reaches the monthly check below, because that check requires
            // Important.
            bucket = BulkBucket.Doubt;
            reason = NameTypeReason;
        }

        string? kvk = null;
        string? subject = null;
        var persons = new List<BulkPersonHint>();
        KvkExtract? kvkData = null;

        // A monthly bank statement (a period of year and month) is not needed, even when
        // bank statements are: only annual overviews are kept. A file with no month is
        // left as the settings say.
        if (result.Type == "bank-statement" && bucket == BulkBucket.Important
            && result.Period is { Length: 7 } period && period[4] == '-')
        {
            bucket = BulkBucket.NotNeeded;
            reason = "bank_monthly";
        }

        if (result.Type == "kvk-extract")
        {
            // The number from the parsed extract wins, and the "kvk" fact is the fallback. Both go
            // through the same normalising step.
            kvkData = KvkExtractParser.Parse(text);
            var kvkNumber = DutchNumbers.NormalizeKvk(kvkData.KvkNumber)
                ?? DutchNumbers.NormalizeKvk(Fact("kvk"));
            kvk = kvkNumber;
            // The first non-null value wins: the parser, then the statutory, trade and company
            // names.
            subject = kvkData.CompanyName ?? Fact("statutory-name") ?? Fact("trade-name") ?? Fact("company-name");

            // The natural persons named on the extract, with their role: from the register
            // entry where the parser found one, else from the function written beside the name.
            foreach (var person in FoundEntities.Read(result.Type, text, analysis.Learned).Persons
                .Where(p => !result.FromFileNameOnly && !p.IsOrganisation && p.Name.Length > 0))
            {
                (CompanyRole?, decimal?) role = person.Entry is { } kvkEntry
                    ? KvkExtractImport.RoleFor(kvkEntry.Role)
                    : (RoleOfFunction(person.Function), null);
                // A register entry gives both a role and a percentage. A written function gives
                // only a role, and its percentage is always null.
                var (humanRole, percentage) = role;
                persons.Add(new BulkPersonHint(
                    person.Name,
                    TaughtDate(person.BirthDate) ?? person.Entry?.DateOfBirth,
                    humanRole,
                    percentage,
                    person.Entry?.Heading ?? person.Function ?? "KvK")
                { NameAsPrinted = true });
            }

            // A taught person name stands in when the reader found nobody.
            if (persons.Count == 0 && Fact("person-name") is { } taughtName)
                persons.Add(new BulkPersonHint(
                    taughtName,
                    TaughtDate(Fact("birth-date")),
                    RoleOfFunction(Fact("function")),
                    null,
                    Fact("function") ?? "KvK")
                { NameAsPrinted = true });
        }
        else if (result.Type is "shareholder-register" or "ubo-extract" or "articles")
        {
            // The company of a register or of articles, by its KvK number and name.
            kvk = Fact("kvk");
            // The KvK number here comes from the fact without the normalising step used for an
            // extract.
            subject = Fact("company-name") ?? Fact("statutory-name");

            // A register of shareholders lists its natural persons with their share;
            // organisations on it are left out.
            if (result.Type == "shareholder-register" && !result.FromFileNameOnly)
                foreach (var line in CorporateDocuments.ReadShareRegister(text).Shareholders
                    .Where(h => !h.IsOrganisation).Take(8))
                    persons.Add(new BulkPersonHint(
                        Clip(CorporateDocuments.GivenNamesFirst(line.Name)),
                        line.DateOfBirth,
                        CompanyRole.Shareholder,
                        line.Percent,
                        "Aandeelhoudersregister"));
            else if (result.Type == "ubo-extract" && !result.FromFileNameOnly)
                // The ultimate beneficial owners: enrichment only.
                foreach (var line in CorporateDocuments.ReadUboExtract(text).Ubos.Take(8))
                    persons.Add(new BulkPersonHint(
                        Clip(CorporateDocuments.GivenNamesFirst(line.Name)),
                        line.DateOfBirth,
                        null,
                        null,
                        "UBO-register")
                    {
                        EnrichOnly = true,
                    });
        }
        else if (result.Type is "annual-accounts" or "vat-return" or "corporate-tax"
            or "payslip" or "annual-statement")
        {
            // A company bookkeeping document is the company's, by the KvK number on it.
            kvk = result.Facts.FirstOrDefault(f => f.Key == "kvk")?.Value;
        }

        // The birth reads are taken once and shared by every type-specific block below.
        var birthReads = BirthDates.Read(text, result.Type);

        // The filer of a tax return or assessment: the name on its own line on the
        // document itself, else the taught name or the name beside a birth date. That
        // birth date is taken only when it belongs to the same name.
        if (result.Type is "income-tax-return" or "income-tax-assessment" or "provisional-assessment")
        {
            // The first taxpayer read, if any. It backs up the name and supplies the birth date.
            var filer = birthReads.FirstOrDefault(b => b.Role == "taxpayer");
            // Only a name that is on its own line, like every other label this reads —
            // a sentence that mentions the word ("beroep op de belastingplichtige") is no name.
            var taught = TaxpayerName().Match(text) is { Success: true } m ? m.Groups["n"].Value : Fact("taxpayer-name") ?? filer?.Name;
            // The name on its own line wins, then the taught fact, then the name beside a birth
            // date.
            if (taught is { Length: > 0 })
            {
                subject = Clip(taught.Trim());
                persons.Add(new BulkPersonHint(
                    subject,
                    TaughtDate(Fact("birth-date")) ?? (filer?.Name is null || SameName(filer.Name, subject) ? filer?.Date : null),
                    null,
                    null,
                    "Belastingplichtige"));
            }

            // A fiscal partner on a joint return, when it is not the filer again.
            foreach (var spouse in birthReads.Where(b => b.Role == "partner" && b.Name is not null
                && !SameName(b.Name, subject ?? "")).Take(1))
                persons.Add(new BulkPersonHint(Clip(spouse.Name!), spouse.Date, null, null, "Fiscale partner"));
        }

        if (result.Type == "pension-overview")
        {
            // The first named birth read is taken as the member, whatever its role.
            var member = birthReads.FirstOrDefault(b => b.Name is not null);
            if (member is not null)
            {
                subject = Clip(member.Name!);
                persons.Add(new BulkPersonHint(subject, member.Date, null, null, "Pensioenoverzicht"));
            }
        }

        // A policy names the insured with their birth date: enrichment only.
        if (result.Type is "healthcare" or "insurance-policy")
        {
            // At most 8 insured persons are added, and none of them sets the subject.
            persons.AddRange(birthReads.Where(b => b.Name is not null)
                .Take(8)
                .Select(b => new BulkPersonHint(Clip(b.Name!), b.Date, null, null, "Polis") { EnrichOnly = true }));
        }

        // A WOZ notice names its owner: the subject of the file, no person hint.
        if (result.Type == "woz")
        {
            var owner = Fact("owner-name");
            if (owner is not null)
                subject = Clip(owner);
        }

        // An ID document names its holder: the subject of the file.
        if (result.Type == "id-document")
        {
            var surname = Fact("id-surname");
            if (surname is not null)
            {
                // Given names come first and a missing part is dropped, so with only a surname the
                // subject is just "Vries".
                var combined = string.Join(' ', new[] { Fact("id-given-names"), surname }.Where(s => s is not null));
                subject = Clip(combined);
            }
        }

        // An annual account names its directors, each on its own line behind the label.
        if (result.Type == "annual-accounts")
        {
            // Only a director that is on its own line counts — a sentence that merely
            // mentions the role ("De directie besluit …") names no director.
            foreach (System.Text.RegularExpressions.Match name in DirectorName().Matches(text).Take(5))
                persons.Add(new BulkPersonHint(Clip(name.Groups["n"].Value.Trim()), null, CompanyRole.Director, null, "Directie"));
        }

        // The machine-readable zone of an ID document gives name and birth date:
        // enrichment only.
        if (result.Type == "id-document")
        {
            var mrz = MrzBirth(text);
            // The zone's name becomes the subject only when the printed id facts gave none,
            // because ??= never overwrites.
            if (mrz is (var name, var dob))
            {
                // The printed name is preferred over the zone's name.
                subject ??= name;
                persons.Add(new BulkPersonHint(name, dob, null, null, "ID") { EnrichOnly = true });
            }
        }

        string? partner = null;
        if (result.Type is "bank-statement" or "financial-annual-overview" or "income-tax-return"
            or "income-tax-assessment" or "provisional-assessment" or "woz"
            or "mortgage-statement" or "investment-statement")
        {
            // A joint account or a joint return: the second person, from the two-names
            // shape, a fiscal partner line, the taught partner or the account holders.
            partner = PartnerHint(text)
                ?? Fact("partner-name")
                ?? (result.Type is "bank-statement" or "financial-annual-overview"
                        or "mortgage-statement" or "investment-statement"
                    ? HolderHint(Fact("account-holder"), text)
                    : null);
        }

        // Payslips and annual statements carry a key for their employee: a hash of the
        // name the employer labels, else of the taught employee name.
        string? employeeNumber = null;
        if (result.Type is "payslip" or "annual-statement")
        {
            // The labelled name in the text wins over the taught name. Both paths hash through
            // NameHash, so they give the same key for the same name.
            employeeNumber = EmployeeKey(text) ?? (Fact("employee-name") is { } employeeName ? NameHash(employeeName) : null);
        }

        // This only acts when the settings route employee statements somewhere other than
        // Important. Otherwise the bucket stays as it is.
        if (result.Type == "annual-statement" && bucket == BulkBucket.Important
            && employeeNumber is not null && settings.EmployeeAnnualStatementBucket != BulkBucket.Important)
        {
            var statementEmployee = EmployeeNameIn(text);

            // An annual statement of someone other than an owner or director is an
            // employee's: it goes where the settings say, and stays a doubt while the
            // owners are not known.
            if (statementEmployee is not null && !IsOwnerName(statementEmployee, ownerNames))
            {
                // Without any owner names, no employee can be told apart from an owner, so the
                // file stays a doubt rather than being moved.
                if (ownerNames is { Count: > 0 })
                {
                    bucket = settings.EmployeeAnnualStatementBucket;
                    reason = "employee_annual_statement";
                }
                else
                {
                    bucket = BulkBucket.Doubt;
                    reason = "employee_owners_unknown";
                }
            }
        }

        // The employee of a payslip or annual statement, with a birth date: a person
        // hint, enrichment only when it is not an owner. The taught employee name and
        // birth date stand in when the reader found no employee.
        if (result.Type is "payslip" or "annual-statement" && reason != "employee_annual_statement")
        {
            // The name for this hint comes from the birth reads, which may differ from the
            // labelled name used for the key.
            var employee = birthReads.FirstOrDefault(b => b.Role == "employee" && b.Name is not null);
            if (employee is not null)
            {
                persons.Add(new BulkPersonHint(Clip(employee.Name!), employee.Date, null, null,
                    result.Type == "payslip" ? "Loonstrook" : "Jaaropgaaf")
                    { EnrichOnly = !IsOwnerName(employee.Name!, ownerNames) });
            }
            else if (Fact("employee-name") is { } taughtEmployee
                && TaughtDate(Fact("birth-date")) is { } taughtDate)
            {
                persons.Add(new BulkPersonHint(Clip(taughtEmployee), taughtDate, null, null,
                    result.Type == "payslip" ? "Loonstrook" : "Jaaropgaaf")
                    { EnrichOnly = !IsOwnerName(taughtEmployee, ownerNames) });
            }
        }

        // A fact of the recognised type, trimmed; null when it is missing or empty.
        string? Fact(string key) => result.Facts.FirstOrDefault(f => f.Key == key)?.Value?.Trim() is { Length: > 0 } v
                ? v
                : null;

        // The issuer fact is read raw here, while the Fact helper would drop an empty value. An
        // empty string therefore passes through as the sender.
        var senderFact = result.Facts.FirstOrDefault(f => f.Key == "issuer")?.Value?.Trim();
        // For these types no evidence is stored with the verdict.
        var passportCopy = result.Type is "payslip" or "annual-statement" or "id-document";

        return new BulkVerdict(
            bucket,
            reason,
            result.Type,
            result.Confidence,
            result.Year,
            kvk,
            partner,
            employeeNumber)
        {
            Sender = senderFact is { Length: > 100 } ? senderFact[..100] : senderFact,
            Subject = subject is { Length: > 200 } ? subject[..200] : subject,
            Persons = persons,
            Evidence = passportCopy
                ? null
                : BulkEvidence.Serialize(BulkEvidence.Read(text, result.Type, result.Facts, kvkData, senderFact)),
        };
    }

    /// <summary>
    /// The two natural persons of a joint account ("A en/of B"), or the partner named on
    /// a fiscal partner line. Null when the text shows neither.
    /// </summary>
    public static string? PartnerHint(string text)
    {
        // A joint-holder line wins over a fiscal partner line. "A en/of B" becomes "A / B".
        if (JointHolders().Match(text) is { Success: true } joint)
            return Clip(joint.Groups["a"].Value.Trim() + " / " + joint.Groups["b"].Value.Trim());

        if (FiscalPartner().Match(text) is { Success: true } fiscal)
            return Clip(fiscal.Groups["b"].Value.Trim());

        return null;
    }

    /// <summary>
    /// The natural persons among the account holders, from the taught string or else
    /// read from the text; null when there are none.
    /// </summary>
    public static string? HolderHint(string? taught, string text)
    {
        // The taught string wins. The text is read only when the taught string gives no names.
        var names = AccountHolders.ParseNames(taught)
            ?? AccountHolders.Read(text)?.Names;
        // Organisations among the holders are dropped. A list with no persons yields null, not an
        // empty string.
        var people = names?.Where(n => n.Kind == HolderKind.Person).Select(n => n.Name).ToList() ?? [];
        return people.Count == 0 ? null : Clip(string.Join(" / ", people));
    }

    /// <summary>Two wordings of the same natural person: the same name key, or the same first letter and last word.</summary>
    public static bool SameName(string a, string b)
    {
        var key = BulkIntakeRules.NameKey(a);
        // A name with an empty key never matches, not even itself. Otherwise an equal key or an
        // owner-style match (first letter and last word) is enough.
        return key is { Length: > 0 } && (key == BulkIntakeRules.NameKey(b) || IsOwnerName(a, [b]));
    }

    /// <summary>The name and birth date from the machine-readable zone of an ID document, when its checks hold.</summary>
    private static (string Name, DateOnly Birth)? MrzBirth(string text)
    {
        // The zone is rejected if its birth or date checks failed or if it has no surname, so a
        // misread zone adds no person.
        var mrz = Wwft.MrzReader.Read(text, DateTime.UtcNow.Year);
        if (mrz?.BirthDate is not DateOnly birth
            || mrz.FailedChecks.Contains("birth") || mrz.FailedChecks.Contains("dates")
            || string.IsNullOrWhiteSpace(mrz.Surname))
            return null;

        // Given names come first. Blank parts are dropped before tidying.
        var name = Clip(AccountHolders.Tidy(string.Join(' ',
            new[] { mrz.GivenNames, mrz.Surname }.Where(x => !string.IsNullOrWhiteSpace(x)))));
        return (name, birth);
    }

    /// <summary>
    /// The key an employee carries across payslips and annual statements: a hash of
    /// the name the employer labels as the employee. Null when the file names nobody.
    /// </summary>
    public static string? EmployeeKey(string text)
    {
        if (EmployeeNameIn(text) is { } name)
            return NameHash(name);
        return null;
    }

    /// <summary>
    /// The hash an employee carries across their payslips and their annual statement.
    /// The name is trimmed, lower-cased and its whitespace folded to a single space.
    /// </summary>
    public static string NameHash(string name)
    {
        // The fold here matches EmployeeNameIn, so hashing its output again gives the same key.
        // Only the first 16 hex characters are kept, which is 8 bytes of the SHA-256.
        var canonical = System.Text.RegularExpressions.Regex.Replace(name.Trim().ToLowerInvariant(), @"\s+", " ");
        return Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(canonical)))[..16];
    }

    /// <summary>
    /// The name an employer points at as the employee, folded the way the hash folds
    /// it. A name shorter than three characters leaves nobody to compare with.
    /// </summary>
    public static string? EmployeeNameIn(string text)
    {
        // Unlike the taxpayer and director labels, this label need not start its line, but the
        // name must run to the end of the line.
        if (EmployeeName().Match(text) is not { Success: true } match)
            return null;
        var name = System.Text.RegularExpressions.Regex.Replace(
            match.Groups["n"].Value.Trim().ToLowerInvariant(), @"\s+", " ");
        // Three characters or fewer is too little to key on. "Jo" gives null, while "Jan" is kept.
        return name.Length < 3 ? null : name;
    }

    /// <summary>
    /// True when the written name matches one of the owners' names, compared on the
    /// last word and the first letter (so middle names and initials do not defeat the
    /// match, and neither does "De Vries" vs "de Vries"). An empty candidate set or an
    /// empty name never matches — the caller then decides what doubt means.
    /// </summary>
    public static bool IsOwnerName(string name, IReadOnlyCollection<string>? ownerNames)
    {
        // Null and empty both mean the owners are unknown, which is never a match.
        if (ownerNames is not { Count: > 0 })
            return false;

        var (wanted, last) = NameParts(name);
        // A name with no words never matches.
        if (last.Length == 0)
            return false;

        return ownerNames.Any(o =>
        {
            var (first, owner) = NameParts(o);
            // '\0' marks a one-word name. A missing first letter on either side matches any
            // letter, so "Vries" matches "Jan de Vries".
            return owner == last && (first == '\0' || wanted == '\0' || wanted == first);
        });
    }

    /// <summary>First letter and last word of a name, lower-cased; a "family, given" order is turned around.</summary>
    private static (char First, string Last) NameParts(string name)
    {
        var value = name.Trim().ToLowerInvariant();

        // A register writes the family name first, with the given names after the comma.
        if (value.Split(',', 2) is [var family, var given] && given.Trim().Length > 0)
            value = given.Trim() + " " + family.Trim();

        // Dots split words too. "J.P. de Vries" gives j, p, de, vries, which becomes ('j',
        // "vries").
        var words = System.Text.RegularExpressions.Regex.Split(value, @"[\s.]+")
            .Where(w => w.Length > 0).ToArray();
        return words.Length switch
        {
            0 => ('\0', ""),
            1 => ('\0', words[0]),
            _ => (words[0][0], words[^1]),
        };
    }

    /// <summary>
    /// This caps a name at 300 characters.
    /// </summary>
    private static string Clip(string value) => value.Length <= 300 ? value : value[..300];

    /// <summary>
    /// A date as it was taught or written on a document, in one of the usual Dutch
    /// formats; null when it is empty or cannot be read.
    /// </summary>
    public static DateOnly? TaughtDate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var culture = System.Globalization.CultureInfo.GetCultureInfo("nl-NL");
        // Dutch month names are accepted, such as "3 maart 2024" or "3 mrt 2024". US-style
        // month-first dates are not among these formats.
        string[] formats = ["d-M-yyyy", "dd-MM-yyyy", "d'/'M'/'yyyy", "d.M.yyyy", "yyyy-MM-dd", "d MMMM yyyy", "d MMM yyyy"];
        // The whole string must match one format. Text around the date makes it unreadable and
        // gives null.
        return DateOnly.TryParseExact(text.Trim(), formats, culture,
            System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var date) ? date : null;
    }

    /// <summary>
    /// The company role a written function stands for; null when the function names
    /// none of the known roles.
    /// </summary>
    public static CompanyRole? RoleOfFunction(string? function) =>
        (function ?? "").ToLowerInvariant() switch
        {
            var f when f.Contains("commanditair") => CompanyRole.LimitedPartner,
            var f when f.Contains("vennoot") || f.Contains("maat") => CompanyRole.Partner,
            var f when f.Contains("aandeelhouder") => CompanyRole.Shareholder,
            var f when f.Contains("commissaris") => CompanyRole.SupervisoryDirector,
            var f when f.Contains("bestuurder") || f.Contains("directeur") => CompanyRole.Director,
            var f when f.Contains("gevolmachtigde") || f.Contains("procuratiehouder") => CompanyRole.AuthorisedSignatory,
            var f when f.Contains("eigenaar") => CompanyRole.Owner,
            _ => null,
        };

    /// <summary>
    /// The reason a person reads, in their own language. A name_type reason asks to
    /// check the file: the file name said what this is, the words in it did not.
    /// </summary>
    public static string ReasonText(BulkIntakeItem item, Microsoft.Extensions.Localization.IStringLocalizer L) =>
        item.Reason switch
        {
            "type" => L["Recognised as: {0}", Recognition.RecognitionView.TypeName(item.DocumentType, L)],
            "employee_annual_statement" =>
                L["An employee's annual statement: counted for the number of employees, not needed for the portal."],
            "employee_owners_unknown" =>
                L["An annual statement of someone not known as owner or director yet: an employee's, or an owner's own?"],
            "bank_monthly" => L["A monthly bank statement: only annual overviews are kept."],
            "empty" => L["The file is empty."],
            "type_not_read" => L["A kind of file the portal does not read."],
            "old_office_format" => L["Old Word/Excel format (.doc/.xls): open it in Word or Excel and save it as .docx/.xlsx"],
            "small_picture" => L["A small picture (logo, icon or signature)."],
            "too_large_to_read" => L["Too large to read automatically: look at it yourself."],
            "name_invoice" => L["The name says it is an invoice or quote."],
            "name_hint" => L["Not recognised, but the name suggests it may matter."],
            NameTypeReason => L["By its file name only, probably: {0}. The text did not tell: check it.",
                Recognition.RecognitionView.TypeName(item.DocumentType, L)],
            "not_recognised" => L["Not recognised as a document the portal uses."],
            "no_text" => L["No text found: possibly a scan or photo."],
            "ocr_unavailable" => L["A scan or photo, and this server can't read text from pictures."],
            "duplicate" => L["The same file is in the ZIP more than once."],
            "blocked" => L["A blocked kind of file (program or macro): not unpacked."],
            "nested_too_deep" => L["A ZIP inside a ZIP inside the ZIP: not unpacked."],
            "unreadable_entry" => L["Could not be unpacked (encrypted or damaged)."],
            "virus_found" => L["Microsoft Defender found a virus in it: refused and moved to quarantine."],
            "unreadable" => L["The file could not be read."],
            "staff" => L["Moved by staff."],
            "rule_sender" => L["A saved rule for this sender."],
            "rule_documenttype" => L["A saved rule for this kind of document."],
            "rule_person" => L["A saved rule: this person is not needed."],
            "person_not_chosen" =>
                L["A file of someone who was not ticked in step 2: skipped (Not needed). Tick them again to bring it back."],
            "rule_variant" => L["A saved rule for this variant (training)."],
            "rule_keywords" => L["A saved rule for words in the document (training)."],
            _ => item.Reason,
        };

    /// <summary>The name of a bucket in the user's language.</summary>
    public static string BucketName(BulkBucket bucket, Microsoft.Extensions.Localization.IStringLocalizer L) =>
        bucket switch
        {
            BulkBucket.Important => L["Important"],
            BulkBucket.Doubt => L["Doubt"],
            _ => L["Not needed"],
        };

    /// <summary>Words in a file name that say it is an invoice, a quote or a receipt.</summary>
    [System.Text.RegularExpressions.GeneratedRegex("(?i)\\b(factuur|facturen|invoice|offerte|quote|bon|kassabon|pakbon|creditnota)\\b", System.Text.RegularExpressions.RegexOptions.None, 1000)]
    private static partial System.Text.RegularExpressions.Regex InvoiceName();

    /// <summary>Words in a file name that point at a document that matters, even when it is named like an invoice.</summary>
    [System.Text.RegularExpressions.GeneratedRegex("(?i)(kvk|uittreksel|jaaropga|jaaroverzicht|aangifte|aanslag|belasting|woz|paspoort|passport|identiteit|rijbewijs|\\bid\\b|jaarrekening|hypotheek|statuten|akte|vof|contract)", System.Text.RegularExpressions.RegexOptions.None, 1000)]
    private static partial System.Text.RegularExpressions.Regex ImportantName();

    /// <summary>"NAME1 en/of NAME2" at the end of a line — the two-names shape of a joint account.</summary>
    [System.Text.RegularExpressions.GeneratedRegex("(?im)(?<a>\\b[A-Z][A-Za-z.'\\- ]{1,60}?)\\s+(?:en/of|e/o)\\s+(?<b>[A-Z][A-Za-z.'\\- ]{1,60}?)\\s*$", System.Text.RegularExpressions.RegexOptions.None, 1000)]
    private static partial System.Text.RegularExpressions.Regex JointHolders();

    [System.Text.RegularExpressions.GeneratedRegex("(?im)\\b(?:naam werknemer|werknemer|naam medewerker|medewerker)\\s*:?\\s*(?<n>[A-Z][A-Za-z.'\\- ]{2,60}?)\\s*$", System.Text.RegularExpressions.RegexOptions.None, 1000)]
    private static partial System.Text.RegularExpressions.Regex EmployeeName();

    /// <summary>"fiscale partner: NAME" — the line a tax return carries its partner on.</summary>
    [System.Text.RegularExpressions.GeneratedRegex("(?im)\\bfiscale partner[ \\t]*:?[ \\t]*(?<b>[A-Z][A-Za-z.'\\- ]{2,60}?)\\s*$", System.Text.RegularExpressions.RegexOptions.None, 1000)]
    private static partial System.Text.RegularExpressions.Regex FiscalPartner();

    /// <summary>The filer's name on the tax return itself: "Belastingplichtige: NAME".</summary>
    [System.Text.RegularExpressions.GeneratedRegex("(?im)^\\s*(?:naam belastingplichtige|belastingplichtige|naam aangever|aangever)\\s*:?\\s*(?<n>[A-Z][A-Za-z.'\\- ]{2,60}?)\\s*$", System.Text.RegularExpressions.RegexOptions.None, 1000)]
    private static partial System.Text.RegularExpressions.Regex TaxpayerName();

    /// <summary>The label an annual account carries a director by — a name on its own line behind it, never a sentence that mentions it.</summary>
    [System.Text.RegularExpressions.GeneratedRegex("(?im)^\\s*(?:directeur|bestuurder|directie)\\s*:\\s*(?<n>[A-Z][A-Za-z.'\\- ]{2,60}?)\\s*$", System.Text.RegularExpressions.RegexOptions.None, 1000)]
    private static partial System.Text.RegularExpressions.Regex DirectorName();
}
