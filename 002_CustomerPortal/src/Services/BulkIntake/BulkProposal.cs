using System.Globalization;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// Builds one company proposal (KvK number, name, legal form, addresses) from a batch of evidence
/// files, with a localized reason for every pick; WithChoice overrides the address afterwards.
/// </summary>
public static class BulkProposal
{
    /// <summary>
    /// Caps the proposed locations; the PO box reason below lists at most this many unnumbered
    /// files too.
    /// </summary>
    public const int MaxLocations = 3;

    /// A KvK extract with business addresses counts as much as this many ordinary documents.
    public const int ExtractWeight = 10;

    /// A KvK extract found by its file name only counts for no more than this.
    public const int NameOnlyExtractWeight = 3;

    /// <summary>
    /// Caps the other addresses, both in Build and after a staffer's choice in WithChoice.
    /// </summary>
    public const int MaxOtherAddresses = 6;

    /// How weighty a piece of evidence for the legal form is.
    private static int FormPoints(string source) => source switch
    {
        "extract" or "taught" => BulkProposal.ExtractWeight,
        "vpb" => BulkProposal.NameOnlyExtractWeight,
        "text" => BulkProposal.NameOnlyExtractWeight,
        "name" or "ib-profit" => 2,
        _ => 1,
    };

    public static BulkCompanyProposal Build(IReadOnlyList<BulkEvidenceFile> files, IStringLocalizer L,
        int personCount = 0)
    {
        var reasons = new List<string>();
        // ToDictionary throws on a duplicate file Id, so every file in a batch must have its own
        // Id.
        var evidence = files.ToDictionary(f => f.Id, f => BulkEvidence.Parse(f.Evidence));

        // The identity from the KvK extract -- the most-shared KvK number beats the file name.
        var groups = files
            .Where(f => f.KvkNumber != null)
            .GroupBy(f => f.KvkNumber!)
            .Select(g => new
            {
                Kvk = g.Key,
                Files = g.Count(),
                Extract = g.Where(f => f.DocumentType == "kvk-extract" && !f.NameOnly)
                    .OrderBy(f => f.Sequence).FirstOrDefault(),
                Named = g.Where(f => f.DocumentType == "kvk-extract" && f.NameOnly)
                    .OrderBy(f => f.Sequence).FirstOrDefault(),
            })
            .OrderByDescending(g => g.Files + (g.Extract is not null ? BulkProposal.ExtractWeight
                                    : g.Named is not null ? BulkProposal.NameOnlyExtractWeight : 0))
            .ThenBy(g => g.Kvk)
            .ToList();
        // Groups rank by file count plus an extract bonus: 4 files with a full extract score 14,
        // and beat 12 files without one; ties go to the lowest KvK number.
        var top = groups.FirstOrDefault();
        if (top is not null)
        {
            reasons.Add(top.Extract is not null
                ? L["KvK number {0} is in {1} file(s), among them the KvK extract {2}.", top.Kvk, top.Files, top.Extract.FileName]
                : top.Named is not null
                    ? L["KvK number {0} is in {1} file(s), among them {2}, a KvK extract by its file name only: open it and confirm it is one.", top.Kvk, top.Files, top.Named.FileName]
                    : L["KvK number {0} is in {1} file(s).", top.Kvk, top.Files]);
        }

        // A file that is a KvK extract by its name only but carries no KvK number:
        // ask to open it and look.
        var unnumbered = files
            .Where(f => f.DocumentType == "kvk-extract" && f.NameOnly && f.KvkNumber is null)
            .OrderBy(f => f.Sequence).Take(BulkProposal.MaxLocations).ToList();
        if (unnumbered.Count > 0)
        {
            reasons.Add(L["{0} may be a KvK extract by its file name, but no KvK number could be read from it: open it to check.",
                string.Join(", ", unnumbered.Select(f => f.FileName))]);
        }

        // The name of the company: the KvK extract first.
        var subject = top?.Extract?.Subject;
        if (subject is not null)
        {
            reasons.Add(L["The name {0} comes from the KvK extract.", subject]);
        }
        else
        {
            // Without a name from the extract, names are grouped by their normalized key, empty
            // keys dropped, and the group found in the most distinct files wins; within it the
            // most frequent spelling is shown.
            var namePick = files
                .SelectMany(f => evidence[f.Id].Names.Select(n => (Name: n, FileId: f.Id)))
                .GroupBy(x => BulkIntakeRules.Key(x.Name))
                .Where(g => g.Key.Length > 0)
                .Select(g => (Name: g.GroupBy(x => x.Name).OrderByDescending(x => x.Count()).First().Key,
                    Files: g.Select(x => x.FileId).Distinct().Count()))
                .OrderByDescending(x => x.Files)
                .ThenBy(x => x.Name, StringComparer.Ordinal)
                .FirstOrDefault();
            if (namePick.Name is not null)
            {
                subject = namePick.Name;
                reasons.Add(L["The name {0} is in {1} file(s).", subject, namePick.Files]);
            }
        }

        // The legal form: a KvK extract or a form the customer taught, otherwise the
        // names on the variety of files, each weighted by what it is worth.
        var forms = files.SelectMany(f => evidence[f.Id].Forms.Select(h => (Hint: h, FileId: f.Id))).ToList();
        // Counted before the rewrite below, so the reason text still reports how many income tax
        // returns showed business profit.
        var formFiles = forms.Where(h => h.Hint.Source == "ib-profit").Select(h => h.FileId).Distinct().Count();
        // Two or more persons turn business profit into a VOF: a sole proprietorship has one
        // owner.
        forms = forms.Select(h => h.Hint.Source == "ib-profit" && personCount >= 2
            ? (h.Hint with { Form = LegalForm.GeneralPartnership }, h.FileId)
            : h).ToList();
        // Each kind of evidence counts once per file, by its weight.
        var pick = forms
            .GroupBy(h => h.Hint.Form)
            .Select(g => (Form: g.Key, Points: g.GroupBy(h => (h.FileId, h.Hint.Source)).Sum(x => FormPoints(x.Key.Source))))
            .OrderByDescending(x => x.Points)
            .ThenBy(x => x.Form)
            .FirstOrDefault();
        // FormPoints never returns zero, so any hint gives a form; Points is zero only when there
        // are no hints at all.
        var legalForm = pick.Points > 0 ? pick.Form : LegalForm.Unknown;
        if (legalForm != LegalForm.Unknown)
        {
            var mine = forms.Where(h => h.Hint.Form == legalForm).ToList();
            int Files(string source) => mine.Where(h => h.Hint.Source == source).Select(h => h.FileId).Distinct().Count();
            if (Files("extract") > 0)
            {
                reasons.Add(L["The KvK extract gives the legal form."]);
            }
            if (Files("taught") > 0)
            {
                reasons.Add(L["You taught the portal where the legal form is printed."]);
            }
            if (Files("vpb") > 0)
            {
                reasons.Add(L["{0} file(s) about corporate income tax (vennootschapsbelasting): that is for a BV or NV.", Files("vpb")]);
            }
            if (Files("name") > 0)
            {
                reasons.Add(L["{0} file(s) write the name with \"{1}\".", Files("name"), Suffix(legalForm)]);
            }
            if (Files("text") > 0)
            {
                reasons.Add(L["{0} file(s) name the legal form in words.", Files("text")]);
            }
            // Mentioned only when the winning form is one that business profit can point to.
            if (formFiles > 0 && legalForm is LegalForm.SoleProprietorship or LegalForm.GeneralPartnership)
            {
                reasons.Add(L["{0} income tax return(s) with profit from a business (winst uit onderneming), with {1} person(s) found: a sole proprietorship has one owner, a VOF two or more.", formFiles, personCount]);
            }
        }
        // Sender matching below compares against the name without its legal-form suffix.
        var companyKey = CompanyKey(subject);

        // The addresses: letters carry the sender's address as well as the company's.
        // The KvK extract settles the question.
        var extracts = files.Where(f => f.DocumentType == "kvk-extract"
            && (top is null || f.KvkNumber == top.Kvk)).ToList();
        var extractIds = extracts.Select(f => f.Id).ToHashSet();
        // Full extracts rank above name-only ones, then the newest date, then the latest upload;
        // its hoofdvestiging, or else its first address, becomes the main one.
        var newest = extracts.OrderByDescending(f => !f.NameOnly)
            .ThenByDescending(f => evidence[f.Id].ExtractDate)
            .ThenByDescending(f => f.Sequence).FirstOrDefault();
        var mainKey = newest is null ? null : (evidence[newest.Id].Main ?? evidence[newest.Id].Addresses.FirstOrDefault())?.Key;
        // Every address on a matching extract, used to take addresses back out of the set of
        // others' addresses.
        var postal = extracts.SelectMany(f => evidence[f.Id].Addresses).Select(a => a.Key).ToHashSet();
        var third = new HashSet<string>();
        var siloed = new HashSet<string>();
        var rows = new List<(BulkAddress Address, BulkEvidenceFile File, bool Company)>();
        foreach (var f in files)
        {
            var e = evidence[f.Id];
            if (extractIds.Contains(f.Id))
            {
                // Extract addresses are never marked as someone else's and never count as own
                // addresses.
                rows.AddRange(e.Addresses.Select(a => (Address: a, File: f, Company: false)));
                continue;
            }
            // On a letter from someone else, that sender's address is a third party's; on the
            // company's own letter, only its sender address is kept.
            var isCompany = IsCompany(f.Sender, companyKey);
            // A tax letter is addressed to the company, so its recipient address counts as an own
            // address.
            var taxLetter = !isCompany && IsTaxLetterTo(f, e, top?.Kvk, companyKey);
            foreach (var address in e.Addresses)
            {
                var senderAddress = e.SenderAddresses.Contains(address.Key);
                if (e.ThirdParty.Contains(address.Key) || (senderAddress && !isCompany))
                {
                    third.Add(address.Key);
                }
                else if (!isCompany || senderAddress)
                {
                    // A company's own letter carries its own address as the sender's.
                    if (isCompany)
                    {
                        siloed.Add(address.Key);
                    }
                    rows.Add((address, f, isCompany || taxLetter));
                }
            }
        }
        // The extract outranks any file that names an address as a third party's.
        third.ExceptWith(postal);
        // An address on the company's own letters is its own, even where another
        // file names it as someone else's.
        third.ExceptWith(siloed);
        rows = rows.Where(r => !third.Contains(r.Address.Key)).ToList();

        // Ranks addresses by hoofdvestiging, then extract, own files, distinct senders, distinct
        // files, and finally the key, so the order is the same every run.
        List<BulkAddressCount> Count(Func<BulkEvidenceFile, bool> which) => rows
            .Where(r => which(r.File))
            .GroupBy(r => r.Address.Key)
            .Select(g => new BulkAddressCount(Best(g.Select(x => x.Address))!,
                g.Select(x => x.File.Id).Distinct().Count(),
                SenderCount(g.Select(x => x.File)),
                g.Any(x => extractIds.Contains(x.File.Id)))
            {
                // Best keeps the fullest spelling of the address group; it is never null because a
                // group always has at least one row.
                Main = g.Key == mainKey,
                Own = g.Where(x => x.Company).Select(x => x.File.Id).Distinct().Count(),
            })
            .OrderByDescending(a => a.Main)
            .ThenByDescending(a => a.FromExtract)
            .ThenByDescending(a => a.Own)
            .ThenByDescending(a => a.Senders)
            .ThenByDescending(a => a.Files)
            .ThenBy(a => a.Address.Key, StringComparer.Ordinal)
            .ToList();

        // Personal documents do not count towards the business address, as long as any other
        // document gives one.
        var counted = Count(d => d.DocumentType is null || !BulkEvidence.PersonalTypes.Contains(d.DocumentType));
        var onlyPersonal = false;
        // A company whose files are all personal gets the ranking of at least one
        // document: someone has to be able to click through.
        if (counted.Count == 0)
        {
            counted = Count(_ => true);
            // True only when nothing but personal files carried an address.
            onlyPersonal = counted.Count > 0;
        }
        // The postal (PO box) locations found in the files.
        var postalAll = files.SelectMany(f => evidence[f.Id].Postal).Where(a => a.LocationKey is not null)
            .Select(a => a.LocationKey!).ToHashSet();

        // A postal location is left out, unless the KvK extract names it.
        var others = counted
            .Where(a => a.FromExtract || a.Address.LocationKey is null || !postalAll.Contains(a.Address.LocationKey))
            .ToList();

        // The company's main address: the KvK extract, otherwise the most-shared one.
        // Never a postal (PO box) address.
        var locations = others
            .Where((a, i) => i == 0 || a.FromExtract || a.Senders >= 2)
            .DistinctBy(a => a.Address.LocationKey ?? a.Address.Key)
            .Take(BulkProposal.MaxLocations).ToList();
        // The first of the remaining addresses counts as the main location even if it has a single
        // sender; the others need the extract or two senders.
        var main = locations.FirstOrDefault();

        // Further locations come first, then addresses in two or more files or on own letters;
        // anything at the main location is dropped.
        var otherAddresses = locations.Skip(1).Concat(others.Where(a => a.Files >= 2 || a.Own > 0))
            .DistinctBy(a => a.Address.LocationKey ?? a.Address.Key)
            .Where(a => main is null || (a.Address.LocationKey ?? a.Address.Key)
                != (main.Address.LocationKey ?? main.Address.Key))
            .Take(BulkProposal.MaxOtherAddresses).ToList();

        string? source = null;
        if (main is not null)
        {
            reasons.Add(main.Main
                ? L["The address {0} is the main location (hoofdvestiging) on the KvK extract.", main.Address.Text]
                : main.FromExtract
                    ? L["The address {0} is on the KvK extract and in {1} file(s).", main.Address.Text, main.Files]
                    : main.Own > 0
                        ? L["The address {0} is the company's own address in {1} file(s): its own invoices or its tax letters.", main.Address.Text, main.Own]
                        : L["The address {0} is in {1} file(s) from {2} different sender(s).", main.Address.Text, main.Files, main.Senders]);
            if (onlyPersonal)
            {
                reasons.Add(L["This address is only on personal documents: probably the owner's home, which is often also the business address."]);
            }
            if (locations.Count > 1)
            {
                reasons.Add(L["{0} more address(es) appear often: proposed as further locations.", locations.Count - 1]);
            }
            // The newest extract that holds this exact address dates the source; otherwise the
            // source is the number of documents.
            var newestWithAddresses = main.FromExtract
                ? extracts.Where(f => evidence[f.Id].Addresses.Any(a => a.Key == main.Address.Key))
                    .OrderByDescending(f => evidence[f.Id].ExtractDate).ThenByDescending(f => f.Sequence).FirstOrDefault()
                : null;
            source = newestWithAddresses is not null
                ? evidence[newestWithAddresses.Id].ExtractDate is { } extractDate
                    ? L["from the KvK extract of {0}", extractDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)]
                    : L["from the KvK extract ({0})", newestWithAddresses.FileName]
                : L["from {0} document(s)", main.Files];
        }
        if (third.Count > 0)
        {
            reasons.Add(L["{0} address(es) of others (an accountant, a bank, a supplier) are left out.", third.Count]);
        }

        // The other KvK numbers found, capped at five, are shown only as a hint.
        var secondary = groups.Skip(1).Select(g => g.Kvk).Take(5).ToList();
        if (secondary.Count > 0)
        {
            reasons.Add(L["Also found: KvK number(s) {0} (a holding, a supplier or a bank?).", string.Join(", ", secondary)]);
        }
        return new BulkCompanyProposal(top?.Kvk, subject, legalForm, main?.Address, locations, reasons, top?.Extract?.Id, secondary)
        {
            AddressSource = source,
            OtherAddresses = otherAddresses,
        };
    }

    /// An address the staffer can choose instead of the one the portal proposed.
    public static BulkCompanyProposal WithChoice(BulkCompanyProposal proposal, BulkAddress chosen,
        string by, IStringLocalizer L)
    {
        // Not the exact address record but its location: a house number chosen later
        // is not a new address.
        string Key(BulkAddress a) => a.LocationKey ?? a.Key;

        // Only a candidate at the same location keeps its counts; a new address starts at zero
        // files and senders.
        var key = Key(chosen);
        var candidate = proposal.Locations.Concat(proposal.OtherAddresses).FirstOrDefault(l => Key(l.Address) == key);
        // Where the chosen address lacks a street or city, take the candidate's.
        var resolved = chosen with
        {
            Street = chosen.Street ?? candidate?.Address.Street,
            City = chosen.City ?? candidate?.Address.City,
        };
        var count = (candidate ?? new BulkAddressCount(resolved, 0, 0, false)) with { Address = resolved };
        var previous = proposal.Locations.FirstOrDefault();
        var demoted = proposal.Locations.Skip(1).Where(l => Key(l.Address) != key).ToList();
        // A previous main address from the extract stays as a location; any other previous main
        // address moves to the other addresses only.
        if (previous is not null && Key(previous.Address) != key && previous.FromExtract)
        {
            demoted.Insert(0, previous);
        }
        var others = (previous is null ? proposal.OtherAddresses : proposal.OtherAddresses.Prepend(previous))
            .Where(l => Key(l.Address) != key)
            .DistinctBy(l => Key(l.Address)).Take(BulkProposal.MaxOtherAddresses).ToList();
        // The choice is listed first, ahead of the proposal's own reasons.
        var reasons = proposal.Reasons.Prepend(L["You chose the address {0}.", resolved.Text].Value).ToList();
        return proposal with
        {
            Address = resolved,
            Locations = demoted.Prepend(count).ToList(),
            OtherAddresses = others,
            Reasons = reasons,
            AddressSource = string.IsNullOrWhiteSpace(by)
                ? L["chosen by staff"] : L["chosen by {0}", by],
            AddressChosen = true,
        };
    }

    /// <summary>
    /// Distinct named senders, with all unnamed senders together counting as one: files from A, B
    /// and two unnamed senders give 3.
    /// </summary>
    private static int SenderCount(IEnumerable<BulkEvidenceFile> files)
    {
        var list = files.ToList();
        var named = list.Select(f => BulkIntakeRules.Key(f.Sender)).Where(s => s.Length > 0).Distinct().Count();
        return named + (list.Any(f => BulkIntakeRules.Key(f.Sender).Length == 0) ? 1 : 0);
    }

    /// The name as a key, without the legal-form suffix.
    public static string CompanyKey(string? name)
    {
        var key = BulkIntakeRules.Key(name);
        // Strips one or more trailing suffixes such as "bv" or "v o f", with a one-second regex
        // timeout; the patterns assume Key has already lowercased the name and replaced
        // punctuation with spaces.
        key = Regex.Replace(key, @"( (b v|bv|n v|nv|v o f|vof|c v|cv))+$", "", RegexOptions.None, TimeSpan.FromSeconds(1));
        return key;
    }

    /// Whether a sender is the company itself rather than an accountant or a bank.
    public static bool IsCompany(string? sender, string companyKey)
    {
        var senderKey = CompanyKey(sender);
        // Keys under five characters match too loosely to be trusted.
        if (senderKey.Length == 0 || companyKey.Length == 0 || Math.Min(senderKey.Length, companyKey.Length) < 5)
        {
            return false;
        }
        // Padding with spaces makes the match fall on whole words: "jansen" does not match inside
        // "jansens".
        var a = " " + senderKey + " ";
        var b = " " + companyKey + " ";
        return a.Contains(b, StringComparison.Ordinal) || b.Contains(a, StringComparison.Ordinal);
    }

    /// A letter FROM the tax office about the company: the tax office's own letters
    /// are written to the entrepreneur's home, and that is where the company is.
    private static bool IsTaxLetterTo(BulkEvidenceFile f, BulkEvidenceData e, string? kvk, string companyKey) =>
        (f.DocumentType is "vat-return" or "corporate-tax")
        || (BulkIntakeRules.Key(f.Sender).Contains("belastingdienst", StringComparison.Ordinal)
            && (kvk is not null && f.KvkNumber == kvk
                || (companyKey.Length >= 4
                    && (CompanyKey(f.Subject).Contains(companyKey, StringComparison.Ordinal)
                        || e.Names.Any(n => CompanyKey(n).Contains(companyKey, StringComparison.Ordinal))))));

    /// The spelling of an address that others would use: with street AND city beats
    /// one with just the street, and with the best supporting spelling.
    private static BulkAddress? Best(IEnumerable<BulkAddress> spellings)
    {
        var all = spellings.ToList();
        // A street is worth 2 and a city 1, so street alone beats city alone; ties go to the
        // spelling shared by most records.
        return all.OrderByDescending(a => (a.Street is null ? 0 : 2) + (a.City is null ? 0 : 1))
            .ThenByDescending(a => all.Count(b => b.Street == a.Street && b.City == a.City))
            .First();
    }

    public static string Suffix(LegalForm form) => form switch
    {
        LegalForm.PrivateLimitedCompany => "B.V.",
        LegalForm.PublicLimitedCompany => "N.V.",
        LegalForm.GeneralPartnership => "V.O.F.",
        LegalForm.LimitedPartnership => "C.V.",
        _ => form.ToString(),
    };
}
