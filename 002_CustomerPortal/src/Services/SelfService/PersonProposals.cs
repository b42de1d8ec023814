/*
 * Holds the state and catalogues shared by all parts of PersonProposals, and the company side of
 * proposals. The field lists define what a person or company proposal may contain.
 * NormalizeCompany and CurrentCompany give a submitted and a stored setting the same string form,
 * so ProposeCompanyAsync stores only real changes, and ApplyCompanyAsync applies approved ones
 * through a company-data edit the caller finishes after saving. The second part handles proposed
 * owners and board members: ProposeCompanyPersonAsync checks roles against the legal form and
 * stores a key-grouped set of rows, and ApplyCompanyPersonAsync creates or fills the person and
 * adds the roles.
 */
using System.Globalization;
using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.Recognition.KnowledgePacks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.SelfService;

// The whole of the self-service flow: what an actor may propose, how it is
// normalised, and the decision a human reviewer makes on it.
#pragma warning disable LOC001

public partial class PersonProposals
{
    /// <summary>
    /// A company proposal field is this prefix plus a name; IsCompanyField recognises it by the
    /// prefix.
    /// </summary>
    public const string CompanyPrefix = "Company.";
    public const string CompanyLegalForm = CompanyPrefix + "LegalForm";
    public const string CompanyHasHolding = CompanyPrefix + "HasHolding";
    public const string CompanyHoldingKvk = CompanyPrefix + "HoldingKvk";
    public const string CompanyVatFiling = CompanyPrefix + "VatFiling";
    public const string CompanyAnnualAccountsFrom = CompanyPrefix + "AnnualAccountsFrom";
    public const string CompanyCorporateTax = CompanyPrefix + "CorporateTax";
    public const string CompanyPayroll = CompanyPrefix + "Payroll";
    public const string CompanySoftware = CompanyPrefix + "BookkeepingSoftware";
    public const string CompanyVatAuthorisation = CompanyPrefix + "VatAuthorisation";
    public const string CompanyPayrollAuthorisation = CompanyPrefix + "PayrollAuthorisation";
    public const string CompanyStructureNote = CompanyPrefix + "StructureNote";
    /// <summary>
    /// Maximum length of a structure or data note; Close also cuts review notes to this length.
    /// </summary>
    public const int StructureNoteMaxLength = 1000;
    public const string CompanyDataNote = CompanyPrefix + "DataNote";

    private readonly AppDbContext _db;
    private readonly AuditLog _audit;
    private readonly PersonService _persons;
    private readonly FamilyService _families;
    private readonly Notifier _notify;
    private readonly TimeProvider _clock;
    private readonly IStringLocalizer<SharedResource> _L;
    private readonly CompanyGroups _groups;
    private readonly CompanyDataService _companyData;

    public PersonProposals(AppDbContext db, AuditLog audit, PersonService persons, FamilyService families, Notifier notifier,
        TimeProvider clock, IStringLocalizer<SharedResource> L, CompanyGroups groups, CompanyDataService companyData)
    {
        _db = db;
        _audit = audit;
        _persons = persons;
        _families = families;
        _notify = notifier;
        _clock = clock;
        _L = L;
        _groups = groups;
        _companyData = companyData;
    }

    /// <summary>
    /// Company settings the client can propose, with untranslated labels; Label looks here before
    /// the company field catalogue.
    /// </summary>
    public static readonly IReadOnlyList<(string Field, string Label)> CompanyFields =
    [
        (CompanyLegalForm, "Legal form"),
        (CompanyHasHolding, "Is there a holding?"),
        (CompanyHoldingKvk, "KvK number of the holding"),
        (CompanyVatFiling, "VAT returns"),
        (CompanyAnnualAccountsFrom, "Annual accounts from year"),
        (CompanyCorporateTax, "Corporate tax (Vpb)"),
        (CompanyPayroll, "Payroll"),
        (CompanySoftware, "Bookkeeping software"),
        (CompanyVatAuthorisation, "Authorisation for VAT"),
        (CompanyPayrollAuthorisation, "Authorisation for payroll taxes"),
        (CompanyStructureNote, "Correction to the owners or structure"),
        (CompanyDataNote, "Correction to the company details"),
    ];

    /// <summary>
    /// Person fields a proposal may set, with untranslated labels; Normalize, Label and
    /// ApplyNewAsync work from this list.
    /// </summary>
    public static readonly IReadOnlyList<ProposalField> Fields =
    [
        new(nameof(Person.Initials), "Initials", false),
        new(nameof(Person.FirstName), "First names", false),
        new(nameof(Person.CallName), "Call name", false),
        new(nameof(Person.NamePrefix), "Name prefix", false),
        new(nameof(Person.LastName), "Last name", false),
        new(nameof(Person.Gender), "Gender", false),
        new(nameof(Person.DateOfBirth), "Date of birth", false),
        new(nameof(Person.PlaceOfBirth), "Place of birth", false),
        new(nameof(Person.Nationality), "Nationality", false),
        new(nameof(Person.Email), "Email", true),
        new(nameof(Person.Phone), "Phone", true),
        new(nameof(Person.Postcode), "Postcode", true),
        new(nameof(Person.HouseNumber), "House number", true),
        new(nameof(Person.Street), "Street", true),
        new(nameof(Person.City), "City", true),
        new(nameof(Person.Country), "Country", true),
    ];

    /// <summary>
    /// Relation kinds treated as partner and as parent when the connected list is built.
    /// </summary>
    private static readonly RelationKind[] PartnerKinds = [RelationKind.Spouse, RelationKind.RegisteredPartner, RelationKind.Partner];
    private static readonly RelationKind[] ParentKinds = [RelationKind.ParentOf, RelationKind.StepParentOf, RelationKind.FosterParentOf];
    /// <summary>
    /// Kinds a new person may be proposed with: the three partner kinds, or ParentOf for a child.
    /// </summary>
    public static readonly RelationKind[] NewPersonKinds = [RelationKind.Spouse, RelationKind.RegisteredPartner, RelationKind.Partner, RelationKind.ParentOf];

    /// <summary>
    /// The only person fields a company-person proposal carries.
    /// </summary>
    public static readonly IReadOnlyList<string> CompanyPersonFields =
    [
        nameof(Person.FirstName), nameof(Person.NamePrefix), nameof(Person.LastName), nameof(Person.Email), nameof(Person.DateOfBirth),
    ];

    /// <summary>
    /// A company setting: no person, no new-person group, and a field with the company prefix.
    /// </summary>
    public static bool IsCompanyProposal(PersonProposal p) => p.PersonId == null && p.NewPersonKey == null && IsCompanyField(p.Field);

    // The same strings the company page shows for a decided value.
    public static string ShowCompanyValue(string field, string value) => (field, value) switch
    {
        (_, null) => "—",
        (CompanyLegalForm, _) when Enum.TryParse<LegalForm>(value, out var form) => EnumNames.Name(form),
        (CompanyVatFiling, "Monthly") => "Per month",
        (CompanyVatFiling, "Quarterly") => "Per quarter",
        (CompanyVatFiling, "None") => "Not needed",
        (_, "Yes" or "No") => value,
        _ => value,
    };

    /// <summary>
    /// True for company fields whose catalogue entry gives the client proposal access.
    /// </summary>
    public static bool IsDetailsField(string field) =>
        Companies.CompanyFields.FromProposal(field) is { Client: ClientAccess.Proposal };

    // What a company setting holds in the actor's own view.
    public static string? CurrentCompany(Customer customer, CompanyProfile? profile, string field, string? parentKvk = null) => field switch
    {
        CompanyLegalForm => profile is { LegalForm: not LegalForm.Unknown } ? profile.LegalForm.ToString() : null,
        CompanyPayroll => customer.IsEmployer ? "Yes" : null,
        CompanySoftware => customer.BookkeepingSoftware,
        CompanyHasHolding => customer.ParentCustomerId != null ? "Yes" : null,
        CompanyHoldingKvk => parentKvk,
        _ when IsDetailsField(field) => Companies.CompanyFields.Get(Companies.CompanyFields.FromProposal(field)!.Key, customer, profile),
        _ => null,
    };

    /// <summary>
    /// Checks a company setting and returns its canonical string or a localised error. Catalogue
    /// fields go through the company data service, except bookkeeping software, which is checked
    /// here.
    /// </summary>
    public (string? Value, string? Error) NormalizeCompany(string field, string raw)
    {
        var trimmed = raw.Trim();
        if (field != CompanySoftware && IsDetailsField(field))
            return _companyData.Normalize(Companies.CompanyFields.FromProposal(field)!.Key, raw, "NL", null, true);

        if (field is CompanyStructureNote or CompanyDataNote)
        {
            // Notes keep line breaks but lose every other control character.
            trimmed = new string(trimmed.Where(c => !char.IsControl(c) || c is '\n' or '\r').ToArray()).Trim();
            // Each nine-digit run is passed to the BSN check, so a run that fails that check is
            // still allowed.
            if (NineDigits().Matches(trimmed).Any(m => KnowledgeScan.IsBsn(m.Value)))
                return (null, _L["Please don't enter a citizen service number (BSN) here; we never ask for it in this form."]);
            if (trimmed.Length == 0) return (null, _L["Fill in what is different."]);
            if (trimmed.Length > StructureNoteMaxLength) return (null, _L["This is too long."]);
            return (trimmed, null);
        }

        if (trimmed.Length > 200) return (null, _L["This is too long."]);
        switch (field)
        {
            case CompanyHasHolding or CompanyCorporateTax or CompanyPayroll or CompanyVatAuthorisation or CompanyPayrollAuthorisation:
                if (trimmed is not ("Yes" or "No")) return (null, _L["Choose yes or no."]);
                return (trimmed, null);
            case CompanyVatFiling:
                if (trimmed is not ("None" or "Monthly" or "Quarterly")) return (null, _L["Choose how often."]);
                return (trimmed, null);
            case CompanyAnnualAccountsFrom:
                // Years from 1990 up to next year; if the current year is Y, Y+1 passes, Y+2 fails
                // and the message suggests Y-1.
                if (!int.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out var year) || year < 1990 || year > Today().Year + 1)
                    return (null, _L["Fill in a year, like {0}.", Today().Year - 1]);
                return (year.ToString(CultureInfo.InvariantCulture), null);
            case CompanyHoldingKvk:
                // Null means the input isn't a KvK number; otherwise the normalised form is
                // stored.
                var kvk = DutchNumbers.NormalizeKvk(trimmed);
                if (kvk == null) return (null, _L["A KvK number has 8 digits."]);
                return (kvk, null);
            case CompanySoftware:
                // Software names reject eight or more consecutive digits; control characters are
                // then stripped and at least one letter or digit is required.
                if (LooksLikeBsn().IsMatch(trimmed))
                    return (null, _L["Please don't enter a citizen service number (BSN) here; we never ask for it in this form."]);
                trimmed = new string(trimmed.Where(c => !char.IsControl(c)).ToArray());
                if (trimmed.Length is <= 0 or > 100 || !trimmed.Any(char.IsLetterOrDigit))
                    return (null, _L["Fill in the name of the program."]);
                return (trimmed, null);
            default:
                return (null, _L["This field can't be changed here."]);
        }
    }

    /// <summary>
    /// Follows the ProposeAsync flow for company settings: any invalid field returns errors and
    /// stores nothing, unchanged values are dropped, and one pending row per field is kept and
    /// overwritten with a newer value.
    /// </summary>
    public async Task<(List<string> Errors, int Count)> ProposeCompanyAsync(Customer customer, ProposalActor actor,
        IReadOnlyDictionary<string, string> values, CancellationToken ct = default)
    {
        var errors = new List<string>();
        var cleaned = new Dictionary<string, string>();
        var profile = await _db.CompanyProfiles.AsNoTracking().SingleOrDefaultAsync(p => p.CustomerId == customer.Id, ct);
        // Reads the saved customer row, so the comparison uses stored values; SingleAsync throws
        // when the row is gone.
        var stored = await _db.Customers.AsNoTracking().SingleAsync(c => c.Id == customer.Id, ct);
        string? parentKvk = null;
        // The holding's KvK number is the current value of the holding KvK field.
        if (stored.ParentCustomerId is { } parent)
            parentKvk = await _db.CompanyProfiles.AsNoTracking().Where(p => p.CustomerId == parent).Select(p => p.KvkNumber).SingleOrDefaultAsync(ct);

        foreach (var (field, raw) in values)
        {
            // Only listed company fields and client-proposable catalogue fields are taken; others
            // are ignored.
            if (!CompanyFields.Any(f => f.Field == field) && !IsDetailsField(field)) continue;
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var (value, problem) = NormalizeCompany(field, raw);
            if (problem != null) errors.Add($"{_L[Label(field)]}: {problem}");
            else if (!string.Equals(CurrentCompany(stored, profile, field, parentKvk), value, StringComparison.Ordinal)) cleaned[field] = value!;
        }
        if (errors.Count > 0) return (errors, 0);

        var now = _clock.GetUtcNow();
        var pending = await _db.PersonProposals
            .Where(p => p.CustomerId == customer.Id && p.PersonId == null && p.NewPersonKey == null && p.Status == ProposalStatus.Pending)
            .ToListAsync(ct);
        var count = 0;
        var changed = new List<string>();
        foreach (var (field, value) in cleaned)
        {
            var proposal = pending.FirstOrDefault(w => w.Field == field);
            if (proposal != null && proposal.NewValue == value) continue;
            if (proposal == null)
            {
                proposal = new PersonProposal { Id = Guid.NewGuid(), CustomerId = customer.Id, Field = field };
                _db.PersonProposals.Add(proposal);
            }
            proposal.OldValue = CurrentCompany(stored, profile, field, parentKvk);
            proposal.NewValue = value;
            proposal.ProposedAt = now;
            proposal.ProposedByUserId = actor.UserId;
            proposal.ProposedByName = actor.Name;
            count++;
            changed.Add($"{customer.DisplayName}: {_L[Label(field)]}");
        }
        if (count == 0) return ([], 0);

        _audit.Add(Submitted, customer.Id, nameof(Customer), customer.Id.ToString(),
            new { customer.DisplayName, Fields = cleaned.Keys.ToList() });
        await _notify.QueueProposalsAsync(customer, changed, ReviewPath(customer.Id), ct);
        await _db.SaveChangesAsync(ct);
        return ([], count);
    }

    /// <summary>
    /// Applies a customer's approved settings to one company-data edit. It returns a problem, after
    /// discarding the edit, or the edit to finish after the caller's save. The reviewer acts as a
    /// profile actor with an empty id.
    /// </summary>
    private async Task<(string? Problem, CompanyEdit? Edit)> ApplyCompanyAsync(Guid customerId, List<PersonProposal> proposals, string reviewer, CancellationToken ct)
    {
        var edit = await _companyData.BeginAsync(customerId, new ProfileActor(Guid.Empty, reviewer, false), "proposal", ct);
        if (edit == null) return (_L["This company no longer exists."], null);
        var customer = edit.Customer;

        foreach (var p in proposals.Where(p => p.NewValue != null))
        {
            // Payroll maps onto the IsEmployer key as a boolean; other fields use their catalogue
            // key, and fields without one fall through.
            var key = p.Field == CompanyPayroll ? "IsEmployer" : Companies.CompanyFields.FromProposal(p.Field)?.Key;
            var value = p.Field == CompanyPayroll ? Companies.CompanyFields.Bool(p.NewValue == "Yes") : p.NewValue;
            if (key != null)
            {
                // The first value the service rejects discards the whole edit, so none of this
                // customer's settings are applied.
                if (_companyData.Set(edit, key, value, true) is { } problem)
                {
                    _companyData.Discard(edit);
                    return ($"{customer.DisplayName}, {_L[Label(p.Field)]}: {problem}", null);
                }
                continue;
            }
            // A holding's KvK number links the holding when exactly one known company has it.
            if (p.Field == CompanyHoldingKvk && customer.ParentCustomerId == null)
            {
                // Other companies with that KvK number; none or several leave the holding unlinked
                // without an error.
                var matches = await _db.CompanyProfiles.AsNoTracking()
                    .Where(x => x.KvkNumber == p.NewValue && x.CustomerId != customerId)
                    .Select(x => x.CustomerId).ToListAsync(ct);
                if (matches.Count == 1) await _groups.MoveAsync(customerId, matches[0], null, ct);
            }
        }

        // Checks across the whole edit run after every value is set.
        var errors = await _companyData.CheckAsync(edit, ct);
        if (errors.Count > 0)
        {
            _companyData.Discard(edit);
            return (string.Join(" ", errors.Values), null);
        }
        // Recorded without notification; AfterSaveAsync runs once the caller has saved.
        _companyData.Record(edit, new CompanyCommit { Notify = false });
        return (null, edit);
    }
}

// Owners and board members proposed for a company.
public partial class PersonProposals
{
    /// <summary>
    /// A group is a company person when any of its rows is the roles field.
    /// </summary>
    public static bool IsCompanyPerson(IEnumerable<PersonProposal> group) => group.Any(p => p.Field == CompanyRolesField);

    /// <summary>
    /// Parses a comma list of role names, dropping unknown or undefined names and duplicates; e.g.
    /// "Contact, x, Contact" gives one role.
    /// </summary>
    public static List<CompanyRole> ParseRoles(string? value) => (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(r => Enum.TryParse(r, out CompanyRole role) && Enum.IsDefined(role) ? role : (CompanyRole?)null)
        .OfType<CompanyRole>().Distinct().ToList();

    /// <summary>
    /// Proposes a connected person, or new details, for roles at the company. Returns localised
    /// errors, or an empty list both when rows were stored and when nothing needed storing because
    /// the person is already waiting or already holds every role.
    /// </summary>
    public async Task<List<string>> ProposeCompanyPersonAsync(
        Customer customer, ProposalActor actor, Guid? personId,
        IReadOnlyDictionary<string, string> values, IReadOnlyCollection<CompanyRole> roles, string? share,
        LegalForm form, CancellationToken ct = default)
    {
        var errors = new List<string>();
        var cleaned = new Dictionary<string, string>();
        Person? known = null;

        if (personId is { } id)
        {
            // A known person must be among the actor's connected people; their stored names are
            // copied into the proposal.
            known = (await ConnectedAsync(customer.Id, actor.PersonId, ct)).FirstOrDefault(c => c.Person.Id == id)?.Person;
            if (known == null)
                return [_L["This person no longer exists."]];
            cleaned[nameof(Person.FirstName)] = known.FirstName;
            if (known.NamePrefix is { } prefix) cleaned[nameof(Person.NamePrefix)] = prefix;
            cleaned[nameof(Person.LastName)] = known.LastName;
        }
        else
        {
            // A new person brings only the company person fields, each normalised as in a person
            // proposal.
            foreach (var key in CompanyPersonFields)
            {
                if (values.GetValueOrDefault(key) is not { } raw || string.IsNullOrWhiteSpace(raw)) continue;
                var (value, problem) = Normalize(key, raw);
                if (problem != null) errors.Add($"{_L[Label(key)]}: {problem}");
                else cleaned[key] = value!;
            }
            if (!cleaned.ContainsKey(nameof(Person.FirstName)) || !cleaned.ContainsKey(nameof(Person.LastName)))
                errors.Add(_L["Fill in at least the first names and the last name."]);
        }

        // Name from first names, prefix and last name, skipping empty parts.
        var name = string.Join(" ", new[] { cleaned.GetValueOrDefault(nameof(Person.FirstName)), cleaned.GetValueOrDefault(nameof(Person.NamePrefix)), cleaned.GetValueOrDefault(nameof(Person.LastName)) }
            .Where(v => !string.IsNullOrWhiteSpace(v)));

        // Contact and Self are removed, so a selection of only those fails.
        var wanted = roles.Where(r => r is not (CompanyRole.Contact or CompanyRole.Self)).Distinct().ToList();
        if (wanted.Count == 0) errors.Add(_L["Tick at least one role."]);

        var target = new RuleTarget(form, customer.DisplayName, StructureKind.Auto);
        foreach (var role in wanted)
        {
            // Each role, normalised for the legal form, is checked against the structure rules for
            // that form.
            var verdict = LegalStructureRules.Check(
                RuleHolder.Person(name), target,
                LegalFormRoles.Normalize(role, form).Role);
            if (!verdict.Allowed) errors.Add(LegalStructureRules.Say(_L, verdict));
        }

        decimal? percent = null;
        // A share is parsed only when some role carries a percentage and a value was given; a
        // blank share passes.
        if (wanted.Any(r => LegalStructureRules.HasPercent(r, form)) && !string.IsNullOrWhiteSpace(share)
            && !CompanyGroups.TryParseShare(share, out percent))
            errors.Add(_L["The share must be a number from 0 to 100, with at most two decimals."]);

        // Duplicate messages are collapsed, e.g. the same rule refusing two roles.
        if (errors.Count > 0) return errors.Distinct().ToList();

        // The same person, or the same details, waiting in the queue already.
        var pending = await _db.PersonProposals.AsNoTracking()
            .Where(p => p.CustomerId == customer.Id && p.NewPersonKey != null && p.Status == ProposalStatus.Pending)
            .ToListAsync(ct);
        // A waiting company-person group for the same linked record, or with the same first and
        // last name, makes the call return without storing anything.
        if (pending.GroupBy(p => p.NewPersonKey).Any(g => IsCompanyPerson(g)
            && (known != null ? g.Any(p => p.LinkPersonId == known.Id)
                : g.Any(p => p.Field == nameof(Person.FirstName) && Same(p.NewValue, cleaned[nameof(Person.FirstName)]))
                  && g.Any(p => p.Field == nameof(Person.LastName) && Same(p.NewValue, cleaned[nameof(Person.LastName)])))))
            return [];

        var today = Today();
        var link = known?.Id;
        // A new person is linked to an existing record with the same birth date and a matching
        // name.
        if (link == null && cleaned.TryGetValue(nameof(Person.DateOfBirth), out var dob))
        {
            var born = DateOnly.ParseExact(dob, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            link = (await _db.Persons.AsNoTracking().Where(p => p.DateOfBirth == born).ToListAsync(ct)).FirstOrDefault(p => SameName(p, cleaned[nameof(Person.FirstName)], cleaned[nameof(Person.LastName)]))?.Id;
        }

        // Someone already in the same role at this company needs nothing.
        if (link is { } existing)
        {
            var has = await _db.PersonCompanyRoles.AsNoTracking()
                .Where(r => r.PersonId == existing && r.CustomerId == customer.Id && (r.EndDate == null || r.EndDate >= today))
                .Select(r => r.Role).ToListAsync(ct);
            // Roles already held are removed, compared after normalising for the legal form; if
            // none remain, nothing is stored.
            wanted = wanted.Where(r => !has.Contains(LegalFormRoles.Normalize(r, form).Role)).ToList();
            if (wanted.Count == 0) return [];
        }

        // Roles are stored as a comma-joined list of enum names, which ParseRoles reads back.
        cleaned[CompanyRolesField] = string.Join(",", wanted);
        // The share is stored only when a remaining role carries a percentage.
        if (percent is { } p && wanted.Any(r => LegalStructureRules.HasPercent(r, form)))
            cleaned[CompanyShareField] = p.ToString(CultureInfo.InvariantCulture);

        var personKey = Guid.NewGuid();
        var now = _clock.GetUtcNow();
        foreach (var (field, value) in cleaned)
            _db.PersonProposals.Add(new PersonProposal
            {
                Id = Guid.NewGuid(), CustomerId = customer.Id, NewPersonKey = personKey,
                LinkPersonId = link,
                Field = field, NewValue = value, ProposedAt = now,
                ProposedByUserId = actor.UserId, ProposedByName = actor.Name,
            });
        _audit.Add(Submitted, customer.Id, nameof(PersonProposal), personKey.ToString(),
            new { Person = name, Roles = wanted.Select(r => r.ToString()).ToList(), Share = percent, LinkedTo = link, Fields = cleaned.Keys.ToList() });
        await _notify.QueueProposalsAsync(customer, [$"{name}: {_L["owners and board"].Value}"], ReviewPath(customer.Id), ct);
        await _db.SaveChangesAsync(ct);
        return [];
    }

    /// <summary>
    /// Applies one company-person group: fills or creates the person, then adds each role not
    /// already current. Returns a message or null.
    /// </summary>
    private async Task<string?> ApplyCompanyPersonAsync(List<PersonProposal> fields, CancellationToken ct)
    {
        // Saves first, so earlier changes in the same approval are visible to the queries below.
        await _db.SaveChangesAsync(ct);
        var values = fields.Where(f => f.NewValue != null).ToDictionary(f => f.Field, f => f.NewValue!);
        var customerId = fields[0].CustomerId;
        var customer = await _db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == customerId, ct);
        if (customer == null) return _L["This company no longer exists."];

        var roles = ParseRoles(values.GetValueOrDefault(CompanyRolesField));
        if (roles.Count == 0) return _L["Tick at least one role."];
        // A missing or unparsable share becomes null.
        decimal? share = values.TryGetValue(CompanyShareField, out var raw) && decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var p)
            ? p : (decimal?)null;

        var link = fields.Select(f => f.LinkPersonId).FirstOrDefault(l => l != null);
        var existing = link == null ? null : await _db.Persons.AsNoTracking().SingleOrDefaultAsync(p => p.Id == link, ct);
        Guid personId;
        if (existing != null)
        {
            // The person's own record only fills in what was missing.
            var input = ToInput(existing);
            var filled = false;
            foreach (var (field, v) in values.Where(v => CompanyPersonFields.Contains(v.Key) && Current(existing, v.Key) == null))
            { input = With(input, field, v); filled = true; }
            // The person service is called only when at least one empty field was filled.
            if (filled) await _persons.UpdateAsync(existing.Id, input, ct);
            personId = existing.Id;
        }
        else
        {
            // A new record gets the customer's account manager.
            var input = new PersonInput(null, "", null, "", null, null, null, null, null, null, null, null, null, null, customer.AccountManagerId, null, null, null, Gender.Unknown);
            foreach (var (field, v) in values.Where(v => CompanyPersonFields.Contains(v.Key))) input = With(input, field, v);
            personId = (await _persons.CreateAsync(input, ct)).Id;
            foreach (var f in fields) f.LinkPersonId = personId;
        }

        // Legal form from the company profile, or the enum default when there is no profile.
        var form = await _db.CompanyProfiles.AsNoTracking().Where(p => p.CustomerId == customerId).Select(p => p.LegalForm).SingleOrDefaultAsync(ct);
        var today = Today();
        foreach (var role in roles)
        {
            var normalized = LegalFormRoles.Normalize(role, form).Role;
            // A role this person already holds at the company, compared after normalising, is
            // skipped.
            if (await _db.PersonCompanyRoles.AnyAsync(r => r.PersonId == personId && r.CustomerId == customerId && r.Role == normalized && (r.EndDate == null || r.EndDate >= today), ct)) continue;
            // The role is passed as proposed, and a share only with a role that carries a
            // percentage. The first failure stops the apply with its message.
            if (await _persons.AddRoleAsync(new RoleInput(personId, customerId, role,
                LegalStructureRules.HasPercent(normalized, form) ? share : null, false, null, null, null), ct) is { } problem) return problem;
        }
        // Every row points at the person, whether it was linked before or created here.
        foreach (var f in fields) f.LinkPersonId = personId;
        return null;
    }

    /// <summary>
    /// Display form of a company-person row: roles as translated names joined by commas, a share
    /// that parses through the share formatter, anything else unchanged.
    /// </summary>
    public static string ShowCompanyPersonValue(string field, string value, Func<string, string> translate) => field switch
    {
        CompanyRolesField => string.Join(", ", ParseRoles(value).Select(r => translate(EnumNames.Name(r)))),
        CompanyShareField when decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var share) => CompanyGroups.FormatShare(share),
        _ => value,
    };
}
