/*
 * Builds the staff review of a bulk intake in add-documents mode for one company and then applies
 * the staff's choices. ViewAsync gives each read or failed item an owner (the company or a known
 * person), then sorts it into an owner group, an unknown-name group or the not-needed list, and
 * adds any company details from the KvK extract that differ. LinkAsync rebuilds that view and
 * checks the posted choices against it, so a form built from an older view cannot reach other
 * persons. It then settles unknown names, sets the bucket and person of each item, saves, creates
 * proposals, audits and approves the intake. UseWizardAsync instead moves the intake to wizard
 * mode.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Lists;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.SelfService;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// Files the documents of a bulk intake at a company and its persons, resolves unknown names
/// and turns differing company details from the KvK extract into proposals.
/// </summary>
public partial class BulkAddDocuments
{
    private AppDbContext _db;
    private BulkIntakeService _bulk;
    private BulkIntakeWizard _wizard;
    private PersonService _persons;
    private PersonProposals _proposals;
    private CompanyDataService _companyData;
    private AuditLog _audit;
    private TimeProvider _clock;
    private IStringLocalizer<SharedResource> L;

    /// <summary>
    /// Owner token for the company itself in groups, owner lists and form input; person owners are
    /// written as Guids in "N" format (32 hex digits, no dashes), so this value never parses as a
    /// person id.
    /// </summary>
    public const string Company = "company";
    /// <summary>
    /// Choice for an unknown name that files nothing under it; LinkAsync also treats any value that
    /// is neither New nor an allowed person Guid this way.
    /// </summary>
    public const string Skip = "skip";
    public const string New = "new";
    /// <summary>
    /// Audit event names written by LinkAsync and UseWizardAsync.
    /// </summary>
    public const string LinkedEvent = "bulk_intake.documents_linked";
    public const string NameDecidedEvent = "bulk_intake.name_decided";
    public const string WizardChosenEvent = "bulk_intake.wizard_chosen";

    private static readonly RelationKind[] PartnerKinds =
        { RelationKind.Spouse, RelationKind.RegisteredPartner, RelationKind.Partner };

    public BulkAddDocuments(AppDbContext db, BulkIntakeService bulk, BulkIntakeWizard wizard, PersonService persons,
        PersonProposals proposals, CompanyDataService companyData, AuditLog audit, TimeProvider clock,
        IStringLocalizer<SharedResource> L)
    {
        _db = db;
        _bulk = bulk;
        _wizard = wizard;
        _persons = persons;
        _proposals = proposals;
        _companyData = companyData;
        _audit = audit;
        _clock = clock;
        this.L = L;
    }

    /// <summary>
    /// Returns null when the intake has no company or the company row is gone; LinkAsync turns that
    /// null into a "Company not found" error.
    /// </summary>
    public async Task<BulkLinkView?> ViewAsync(CustomerPortal.Data.BulkIntake intake, CancellationToken ct = default)
    {
        if (intake.CustomerId is not Guid companyId) return null;

        var company = await _db.Customers.AsNoTracking().Include(c => c.Profile)
            .SingleOrDefaultAsync(c => c.Id == companyId, ct);
        if (company == null) return null;

        var known = await KnownAsync(company, ct);
        // Only Read and Failed items take part, in upload order; LinkAsync loads the same set, so
        // every item it updates was also sorted here.
        var items = await _db.BulkIntakeItems.AsNoTracking()
            .Where(i => i.BulkIntakeId == intake.Id
                && (i.Status == BulkItemStatus.Read || i.Status == BulkItemStatus.Failed))
            .OrderBy(i => i.Sequence)
            .ToListAsync(ct);

        // TryAdd keeps the first known person for a shared name key, so a second person with the
        // same key is never found by name and only by hash or explicit choice.
        var byKey = new Dictionary<string, Known>();
        foreach (var k in known)
        {
            foreach (var key in k.Keys) byKey.TryAdd(key, k);
        }

        var inCompany = known.Where(k => k.InCompany).ToList();
        var kvk = company.Profile?.KvkNumber;

        var groups = new Dictionary<string, List<BulkLinkFile>>();
        var unknownFiles = new Dictionary<string, (string? Name, List<BulkLinkFile> Files)>();
        var notNeeded = new List<BulkLinkFile>();
        foreach (var item in items)
        {
            var (owner, unknownKey, unknownName) = OwnerOf(item, known, byKey, inCompany, company.DisplayName, kvk);
            // An empty hash marks a file that was not stored: it is never shown as important and
            // always lands in the not-needed list.
            var stored = item.Sha256 != "";
            var file = new BulkLinkFile(item.Id, item.FileName, item.DocumentType, item.Year,
                stored && item.Bucket == BulkBucket.Important, item.Bucket == BulkBucket.Doubt, stored, owner);

            // The bucket and stored checks come first, so a not-needed file is never listed under
            // an unknown name even when its subject is unknown; the file still carries its
            // computed owner.
            if (item.Bucket == BulkBucket.NotNeeded || !stored)
            {
                notNeeded.Add(file);
            }
            else if (unknownKey != null)
            {
                if (!unknownFiles.TryGetValue(unknownKey, out var entry))
                    unknownFiles[unknownKey] = entry = (unknownName, new List<BulkLinkFile>());
                entry.Files.Add(file);
            }
            else
            {
                if (!groups.TryGetValue(owner, out var list))
                    groups[owner] = list = new List<BulkLinkFile>();
                list.Add(file);
            }
        }

        var rows = await _db.BulkIntakePersons.AsNoTracking()
            .Where(p => p.BulkIntakeId == intake.Id)
            .ToListAsync(ct);
        // Unknown names come from files and from earlier person rows not marked NotNeeded whose
        // key matches no known person; keys under three characters are dropped, as OwnerOf does
        // for files.
        var unknownKeys = unknownFiles.Keys
            .Concat(rows.Where(r => r.Decision != BulkPersonDecision.NotNeeded && !byKey.ContainsKey(r.Key))
                .Select(r => r.Key))
            .Where(k => k.Length >= 3)
            .Distinct()
            .ToList();

        var unknown = new List<BulkUnknownName>();
        foreach (var key in unknownKeys)
        {
            var row = rows.FirstOrDefault(r => r.Key == key);
            // The stored row name wins, then the name seen on the files, then the key itself as a
            // last resort.
            var name = row?.Name ?? unknownFiles.GetValueOrDefault(key).Name ?? key;
            // At most three sources, each pair shown as "first (second)"; an empty join becomes
            // null so nothing is shown.
            var sources = row == null
                ? null
                : string.Join(", ", BulkIntakeWizard.SourcesOf(row.Sources)
                    .Select(s => s.Item1 + " (" + s.Item2 + ")")
                    .Take(3));
            var files = unknownFiles.TryGetValue(key, out var entry) ? entry.Files : new List<BulkLinkFile>();
            // A name with no person row gets a temporary, unsaved row holding only key and name,
            // just enough for matching.
            var matches = await MatchesAsync(row ?? new BulkIntakePerson { Key = key, Name = name }, known, ct);
            unknown.Add(new BulkUnknownName(key, FormKey(key), name, string.IsNullOrEmpty(sources) ? null : sources,
                files, matches));
        }

        // The company comes first, then every known person in alphabetical order, including those
        // without files; LinkAsync builds its set of allowed person ids from this list.
        var owners = new List<(string, string)> { (Company, company.DisplayName) };
        owners.AddRange(DisplayOrder.Alphabetical(known.Select(k => (k.Id.ToString("N"), k.Name)), o => o.Item2,
            null, null));

        var ordered = new List<BulkLinkGroup>();
        // Every group key is the company token or a known person id, since OwnerOf only returns
        // those; the company group leads and persons follow alphabetically.
        if (groups.TryGetValue(Company, out var companyFiles))
            ordered.Add(new BulkLinkGroup(Company, company.DisplayName, companyFiles));
        ordered.AddRange(DisplayOrder.Alphabetical(known.Where(k => groups.ContainsKey(k.Id.ToString("N"))),
                k => k.Name, null, null)
            .Select(k => new BulkLinkGroup(k.Id.ToString("N"), k.Name, groups[k.Id.ToString("N")])));

        var (differences, differenceNote) = await DifferencesAsync(intake, company, ct);

        return new BulkLinkView(company.Id, company.DisplayName, ordered,
            DisplayOrder.Alphabetical(unknown, u => u.Name, null, null).ToList(),
            notNeeded, owners, differences, differenceNote);
    }

    /// <summary>
    /// Lowercase hex of the UTF-8 bytes, so "jan" becomes "6a616e"; the result holds only 0-9 and
    /// a-f and can serve as a form field name that LinkAsync looks up again.
    /// </summary>
    public static string FormKey(string key) =>
        Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(key)).ToLowerInvariant();

    private static HashSet<string> KeysOf(Person p)
    {
        var fullName = string.Join(' ',
            new[] { p.FirstName.Length > 0 ? p.FirstName : p.Initials, p.NamePrefix, p.LastName }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
        return new[] { BulkIntakeRules.NameKey(p.DisplayName), BulkIntakeRules.NameKey(fullName) }
            .Where(k => k.Length >= 3)
            .ToHashSet();
    }

    /// <summary>
    /// Rules are tried in order and the first hit wins: an explicit person still among the known, a
    /// company document type, a name key match, an employee hash match, an unknown name, a lone
    /// in-company person for personal document kinds, else the company.
    /// </summary>
    private static (string Owner, string? UnknownKey, string? UnknownName) OwnerOf(BulkIntakeItem item,
        List<Known> known, Dictionary<string, Known> byKey, List<Known> inCompany, string companyName, string? kvk)
    {
        if (item.PersonId is Guid chosen && known.Any(k => k.Id == chosen))
            return (chosen.ToString("N"), null, null);

        if (item.DocumentType is "kvk-extract" or "ubo-extract" or "annual-accounts" or "vat-return"
            or "corporate-tax" or "shareholder-register" or "articles")
            return (Company, null, null);

        var names = BulkIntakeWizard.NamesOf(item.Subject, item.PartnerHint).ToList();
        foreach (var name in names)
        {
            if (byKey.TryGetValue(BulkIntakeRules.NameKey(name), out var match))
                return (match.Id.ToString("N"), null, null);
        }

        if (item.EmployeeKey is string hash)
        {
            var byHash = known.FirstOrDefault(k => k.Hashes.Contains(hash));
            if (byHash is not null) return (byHash.Id.ToString("N"), null, null);
        }

        var named = names.Select(n => (Name: n, Key: BulkIntakeRules.NameKey(n)))
            .FirstOrDefault(n => n.Key.Length >= 3);
        // An unknown name is returned with the company as owner, so if the name is later skipped
        // the file has no person; a subject that concerns the company itself is not treated as an
        // unknown person.
        if (named.Key != null && !BulkIntakeWizard.ConcernsCompany(item, companyName, kvk))
            return (Company, named.Key, named.Name);

        // Applies only when exactly one person has a role at the company; related persons are not
        // counted, so a second role holder turns this off.
        if (item.DocumentType is string type && BulkIntakeWizard.PersonalKinds.Contains(type) && inCompany.Count == 1)
            return (inCompany[0].Id.ToString("N"), null, null);

        return (Company, null, null);
    }

    /// <summary>
    /// The surname is the last space-separated part of the key; an empty key gives an empty surname
    /// and no matches.
    /// </summary>
    private async Task<List<(string, string)>> MatchesAsync(BulkIntakePerson row, List<Known> known,
        CancellationToken ct)
    {
        var parts = row.Key.Split(' ');
        var surname = parts[^1];
        if (surname.Length == 0) return new List<(string, string)>();

        // A person is a candidate when the lowercased last name or display name contains the
        // surname; at most 50 rows are read before BulkIntakeWizard.Matches ranks them.
        var candidates = await _db.Persons.AsNoTracking()
            .Where(p => p.LastName.ToLower().Contains(surname) || p.DisplayName.ToLower().Contains(surname))
            .Take(50)
            .ToListAsync(ct);

        // Persons already known for this company are left out, as they are offered elsewhere; the
        // top three are labelled, with the birth date as dd-MM-yyyy when known.
        return BulkIntakeWizard.Matches(row, candidates, Array.Empty<Guid>())
            .Where(m => known.All(k => k.Id != m.PersonId))
            .Take(3)
            .Select(m => (m.PersonId.ToString("N"), m.DateOfBirth is DateOnly born
                ? L["{0} (in the portal, born {1})", m.Name, born.ToString("dd-MM-yyyy")].Value
                : L["{0} (in the portal)", m.Name].Value))
            .ToList();
    }

    private async Task<(List<BulkDataDifference>, string?)> DifferencesAsync(CustomerPortal.Data.BulkIntake intake,
        Customer company, CancellationToken ct)
    {
        var proposal = await _wizard.ProposalAsync(intake.Id, ct);
        // Without an extract item in the wizard proposal there is nothing to compare and no note.
        if (!proposal.ExtractItemId.HasValue) return (new List<BulkDataDifference>(), null);

        var profile = company.Profile;
        // When both sides have a KvK number and they differ, no field is taken and only the
        // explanatory note is returned.
        if (proposal.KvkNumber is string extractKvk && profile?.KvkNumber is string ownKvk && ownKvk != extractKvk)
            return (new List<BulkDataDifference>(),
                L["The KvK extract in the ZIP is about KvK {0}, not about {1} (KvK {2}): no company details are taken from it.",
                    extractKvk, company.DisplayName, ownKvk].Value);

        var values = new List<(string Field, string? Value)>();
        // The KvK number is proposed only when the company has none; an existing differing number
        // was handled above.
        if (profile?.KvkNumber == null) values.Add(("KvkNumber", proposal.KvkNumber));
        // The legal name is compared trimmed and case-insensitively against the profile's legal
        // name, or the display name when there is no profile or no legal name.
        if (proposal.Name is string name
            && !string.Equals(name.Trim(), (profile?.LegalName ?? company.DisplayName).Trim(),
                StringComparison.OrdinalIgnoreCase))
            values.Add(("LegalName", name));
        if (proposal.LegalForm != default) values.Add(("LegalForm", proposal.LegalForm.ToString()));

        // The extract's main location is preferred, else its first location; the four address
        // fields are added together whenever the location key differs, or always when there is no
        // profile.
        var address = (proposal.Locations.FirstOrDefault(l => l.FromExtract && l.Main)
            ?? proposal.Locations.FirstOrDefault(l => l.FromExtract))?.Address;
        if (address?.LocationKey is string locationKey
            && (profile == null || LocationAddress.Key(profile) != locationKey))
        {
            values.Add(("Postcode", address.Postcode));
            // Hyphens in the house number become spaces before normalizing, so "12-A" is passed as
            // "12 A".
            values.Add(("HouseNumber", address.HouseNumber.Replace('-', ' ')));
            values.Add(("Street", address.Street));
            values.Add(("City", address.City));
        }

        var differences = new List<BulkDataDifference>();
        // Blank values are dropped; each remaining value is normalized as a Dutch ("NL") value and
        // kept only when normalizing gives no error and the result differs from the current value,
        // ignoring case.
        foreach (var (field, value) in values.Where(v => !string.IsNullOrWhiteSpace(v.Value)))
        {
            var (normalized, error) = _companyData.Normalize(field, value, "NL", null, false);
            var current = CompanyFields.Get(field, company, profile);
            if (error == null && normalized != null
                && !string.Equals(normalized, current, StringComparison.OrdinalIgnoreCase))
                differences.Add(new BulkDataDifference(field, CompanyFields.Find(field)?.Label ?? field,
                    Show(field, current), Show(field, normalized), normalized));
        }

        return (differences, null);
    }

    /// <summary>
    /// Only LegalForm is translated, through its localized enum name; other fields are shown
    /// unchanged and null stays null.
    /// </summary>
    private string? Show(string field, string? value)
    {
        if (value == null) return null;
        if (field == "LegalForm" && Enum.TryParse<LegalForm>(value, out var form))
            return L[EnumNames.Name(form)].Value;
        return value;
    }

    public async Task<string> LinkAsync(DocumentRequestViewer viewer, Guid userId, string? actor, Guid intakeId,
        BulkLinkInput input, CancellationToken ct = default)
    {
        var intake = await _bulk.FindAsync(viewer, userId, intakeId, ct)
            ?? throw new BulkIntakeException(L["This intake was not found."]);
        // Linking is allowed only while the intake waits for review and resolves to add-documents
        // mode.
        if (intake.Status != BulkIntakeStatus.ReadyForReview
            || await BulkIntakeModes.ResolveAsync(_db, intake, ct) != BulkIntakeMode.AddDocuments)
            throw new BulkIntakeException(L["This intake can't be changed now."]);

        // The view is rebuilt from current data, so owners, unknown names and matches are checked
        // against what exists now, not against the posted form.
        var view = await ViewAsync(intake, ct) ?? throw new BulkIntakeException(L["Company not found."]);
        var company = await _db.Customers.AsNoTracking().SingleAsync(c => c.Id == view.CompanyId, ct);
        var knownIds = view.Owners.Where(o => o.Item1 != Company).Select(o => Guid.Parse(o.Item1)).ToHashSet();

        var resolved = new Dictionary<string, Guid?>();
        var added = new List<string>();
        var rows = await _db.BulkIntakePersons.Where(p => p.BulkIntakeId == intakeId).ToListAsync(ct);
        foreach (var name in view.Unknown)
        {
            // A name missing from the input counts as Skip.
            var choice = input.Names.GetValueOrDefault(name.FormKey) ?? Skip;
            Guid? personId = null;
            var row = rows.FirstOrDefault(r => r.Key == name.Key);
            if (choice == New)
            {
                // The name is cut to 200 characters before splitting; the new person takes the
                // company's account manager, the row's birth date if any, and an unknown gender,
                // and gets no company role.
                var split = KvkExtractParser.SplitName(name.Name.Length <= 200 ? name.Name : name.Name[..200]);
                var person = await _persons.CreateAsync(new PersonInput(split.Item2, split.Item1, split.Item3,
                    split.Item4, row?.DateOfBirth, null, null, null, null, null, null, null, null, null,
                    company.AccountManagerId, null, null, null, Gender.Unknown), ct);
                personId = person.Id;
                added.Add(person.DisplayName);
                await BulkIntakeChanges.RecordAsync(_db, intakeId, "person", person.Id, person.DisplayName, _clock,
                    null, null, null, ct);
            }
            else if (Guid.TryParse(choice, out var pid)
                && (knownIds.Contains(pid) || name.Matches.Any(m => m.Item1 == pid.ToString("N"))))
            {
                personId = pid;
            }

            resolved[name.Key] = personId;
            if (row != null)
            {
                // Rows are tracked, so these decisions are saved with the items and shape the
                // unknown list of a later view.
                row.Decision = choice == New
                    ? BulkPersonDecision.New
                    : personId == null ? BulkPersonDecision.NotNeeded : BulkPersonDecision.Existing;
                row.PersonId = personId;
            }

            _audit.Add(NameDecidedEvent, company.Id, "BulkIntake", intakeId.ToString(),
                new
                {
                    Name = name.Name,
                    Decision = choice == New ? New : personId == null ? Skip : "existing",
                    PersonId = personId,
                    Files = name.Files.Count
                }, null, null);
        }

        // Maps each file under an unknown name to that name's key.
        var unknownOf = view.Unknown
            .SelectMany(u => u.Files.Select(f => (f.Id, u.Key)))
            .ToDictionary(x => x.Item1, x => x.Item2);
        // Default owners come from the view, including not-needed files, so an item the form did
        // not post keeps its computed owner.
        var defaults = view.Groups.SelectMany(g => g.Files)
            .Concat(view.NotNeeded)
            .ToDictionary(f => f.Id, f => f.Owner);

        var items = await _db.BulkIntakeItems
            .Where(i => i.BulkIntakeId == intakeId
                && (i.Status == BulkItemStatus.Read || i.Status == BulkItemStatus.Failed))
            .ToListAsync(ct);
        var kept = 0;
        var linkedToPerson = 0;
        foreach (var item in items)
        {
            // A file is kept only when ticked and stored.
            var keep = input.Keep.Contains(item.Id) && item.Sha256 != "";
            Guid? owner;
            if (unknownOf.TryGetValue(item.Id, out var unknownKey))
            {
                // A file under an unknown name is kept only when its name resolved to a person;
                // skipping a name drops all its files.
                owner = resolved.GetValueOrDefault(unknownKey);
                keep &= owner.HasValue;
            }
            else
            {
                // The posted owner wins, then the default, then the company token; "company" never
                // parses and a Guid outside the known set is rejected, both giving null, which
                // means the file is filed at the company.
                owner = Guid.TryParse(input.Owners.GetValueOrDefault(item.Id) ?? defaults.GetValueOrDefault(item.Id)
                        ?? Company, out var ownerId) && knownIds.Contains(ownerId)
                    ? ownerId
                    : null;
            }

            // Every item gets a staff decision: kept files become Important with their person, the
            // rest NotNeeded with no person, and the customer id is cleared in both cases.
            item.Bucket = keep ? BulkBucket.Important : BulkBucket.NotNeeded;
            item.BucketByStaff = true;
            item.PersonId = keep ? owner : null;
            item.CustomerId = null;
            if (keep)
            {
                kept++;
                if (owner.HasValue) linkedToPerson++;
            }
        }

        // Items and person rows are saved before proposals are made, so a failure in proposing
        // leaves the links in place.
        await _db.SaveChangesAsync(ct);

        // One proposal per differing field, keyed by field name with the normalized extract value.
        var made = await _proposals.ProposeFromFilesAsync(company.Id, new ProposalActor(userId, actor ?? "", null),
            view.Differences.ToDictionary(d => d.Key, d => d.Value), L["ZIP {0}", intake.FileName], ct);
        foreach (var proposal in made)
        {
            await BulkIntakeChanges.RecordAsync(_db, intakeId, "proposal", proposal.Id,
                PersonProposals.Label(proposal.Field), _clock, proposal.Field, proposal.OldValue, proposal.NewValue, ct);
        }

        _audit.Add(LinkedEvent, company.Id, "BulkIntake", intakeId.ToString(),
            new
            {
                intake.FileName,
                Kept = kept,
                LinkedToPerson = linkedToPerson,
                Deleted = items.Count - kept,
                PersonsAdded = added.Count,
                Proposals = made.Count
            }, null, null);
        // The second save writes the recorded changes and audit entries before the intake is
        // approved.
        await _db.SaveChangesAsync(ct);
        await _bulk.ApproveAsync(viewer, userId, actor, intakeId, ct);

        // Deleted files are counted as all processed items minus the kept ones, matching the
        // NotNeeded bucket set above.
        var message = L["{0} document(s) are filed at {1}; {2} file(s) are not kept and are deleted.",
            kept, company.DisplayName, items.Count - kept].Value;
        if (added.Count > 0)
            message += " " + L["Added as a person, without a role in the company: {0}. Add a role on their page if they belong to it.",
                string.Join(", ", added)].Value;
        if (made.Count > 0)
            message += " " + L["{0} company detail(s) from the KvK extract wait for your approval on the company page.",
                made.Count].Value;
        return message;
    }

    public async Task UseWizardAsync(DocumentRequestViewer viewer, Guid userId, Guid intakeId,
        CancellationToken ct = default)
    {
        var intake = await _bulk.FindAsync(viewer, userId, intakeId, ct)
            ?? throw new BulkIntakeException(L["This intake was not found."]);
        // Only the status is checked here, not the current mode.
        if (intake.Status != BulkIntakeStatus.ReadyForReview)
            throw new BulkIntakeException(L["This intake can't be changed now."]);

        intake.Mode = BulkIntakeMode.Wizard;
        intake.UpdatedAt = _clock.GetUtcNow();
        _audit.Add(WizardChosenEvent, intake.CustomerId, "BulkIntake", intakeId.ToString(),
            new { intake.FileName }, null, null);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// The persons a file of this company may belong to: those with a role at the company, and
    /// the persons related to them, each with the keys and hashes of the ways their name is written.
    /// </summary>
    private async Task<List<Known>> KnownAsync(Customer company, CancellationToken ct)
    {
        // Persons with any role at the company, each counted once.
        var inCompany = await _db.PersonCompanyRoles.AsNoTracking().Where(r => r.CustomerId == company.Id)
            .Select(r => r.PersonId).Distinct().ToListAsync(ct);
        // Relations are followed in both directions and only one step deep, taking the person on
        // the other side.
        var related = await _db.PersonRelations.AsNoTracking()
            .Where(r => inCompany.Contains(r.PersonId) || inCompany.Contains(r.RelatedPersonId))
            .Select(r => inCompany.Contains(r.PersonId) ? r.RelatedPersonId : r.PersonId).ToListAsync(ct);
        var ids = inCompany.Concat(related).ToHashSet();
        var people = await _db.Persons.AsNoTracking().Where(p => ids.Contains(p.Id)).ToListAsync(ct);
        // Empty name keys are dropped; each name variant also gives a hash for matching employee
        // keys on items.
        return people.Select(p => new Known(p.Id, p.DisplayName,
            BulkIntakeWizard.NameVariants(p).Select(BulkIntakeRules.NameKey).Where(k => k.Length > 0).ToHashSet(),
            BulkIntakeWizard.NameVariants(p).Select(BulkClassifier.NameHash).ToHashSet(),
            inCompany.Contains(p.Id))).ToList();
    }

    private sealed record Known(Guid Id, string Name, IReadOnlySet<string> Keys, IReadOnlySet<string> Hashes,
        bool InCompany);
}
