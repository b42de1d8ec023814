using System.ComponentModel.DataAnnotations;
using System.Globalization;

using CustomerPortal.Data;
using CustomerPortal.Services.BulkIntake;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Lists;
using CustomerPortal.Services.M365;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.Wwft;

using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Onboarding;

/// <summary>
/// The five-step backoffice wizard: company, people, structure, files, invite (mockup
/// UC_NewCompanyWizard): first everything the client should <em>not</em> have to enter
/// (advisor-first), then the questionnaire link goes out for what is still missing.
/// A thin layer over the existing services: <see cref="OnboardingService"/> keeps control
/// of the step counter, <see cref="PersonService"/> the per-company data,
/// <see cref="BulkIntakeWizard"/> the file suggestions, <see cref="KvkExtractImport"/> the
/// KvK reading and <see cref="CompanyCreation"/> the company itself with its folder.
/// </summary>
public class NewCompanyWizard
{
    private readonly AppDbContext _db;
    private readonly AuditLog _audit;
    private readonly OnboardingService _onboarding;
    private readonly PersonService _persons;
    private readonly WwftService _wwft;
    private readonly BulkIntakeWizard _bulkWizard;
    private readonly KvkExtractImport _extractImport;
    private readonly CompanyCreation _creation;
    private readonly TimeProvider _clock;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly CompanyDataService _companyData;
    private readonly StructureValidation _structure;
    private readonly IHttpContextAccessor _http;

    public NewCompanyWizard(AppDbContext db, AuditLog audit, OnboardingService onboarding,
        PersonService persons, WwftService wwft, BulkIntakeWizard bulkWizard,
        KvkExtractImport extractImport, CompanyCreation creation, TimeProvider clock,
        IStringLocalizer<SharedResource> L, CompanyDataService companyData,
        StructureValidation structure, IHttpContextAccessor http)
    {
        _db = db;
        _audit = audit;
        _onboarding = onboarding;
        _persons = persons;
        _wwft = wwft;
        _bulkWizard = bulkWizard;
        _extractImport = extractImport;
        _creation = creation;
        _clock = clock;
        _localizer = L;
        _companyData = companyData;
        _structure = structure;
        _http = http;
    }
    // One shared definition: the Back button and the step bar have to see the
    // same list, or they disagree about which step comes next.
    public static readonly IReadOnlyList<WizardStep> Steps =
    [
        // One line each, so the header and the tabs can show them wholesale
        // (a `<br>` in a translation line would only be displayed
        // there and not into other languages).
        new(1, "Company",
            "Start with the KvK number: the portal fills in what it can. For example 12345678. No number? The name is enough.", "company"),
        new(2, "Persons",
            "Who owns and runs it: they get their own login. For example: Jan de Vries, director, 100 % shareholder.", "persons"),
        new(3, "Structure",
            "Is there a holding above it? Drag it above the company. For example: Jansen Holding BV owns 100 %.", "structure"),
        new(4, "Files",
            "Optional: a ZIP or a few documents. For example the KvK extract, the shareholders' register or ID cards.", "files"),
        new(5, "Invite the client",
            "The client fills in what is still missing in the portal. For example the date of birth, ID and the Wwft questions.", "invite")
    ];

    // One shared definition of the legal forms with a typed structure (vennootschapsvorm):
    // the start step, the wizard and the detail page have to agree, so it lives in the
    // classification (ClientKinds).
    public static bool HasStructure(LegalForm form, bool zzp) =>
        ClientKinds.HasStructure(form, zzp);

    public const int CompanyStep = 1;
    public const int PersonsStep = 2;
    public const int StructureStep = 3;
    public const int FilesStep = 4;
    public const int InviteStep = 5;

    // One audit event per reached step: the trail then also shows the advisor's
    // work before he hands the company over to the client.
    public const string StepEvent = "onboarding.advisor_step";

    // The moment the portal only holds a structure but no clients yet (ticket 3.17, §8a):
    // one audit event, and the quarter count then counts the company from this moment on,
    // even though its WWFT file may already have run earlier.
    public const string MadeClientEvent = "customer.made_client";

    // Audit event for an edit of a person in the panel: email, roles, share or contact.
    // Editing never counts as progress in the step bar.
    public const string PersonEditedEvent = "onboarding.person_edited";
    /// <summary>Whether a wizard with this client is still running.</summary>
    public Task<bool> InProgressAsync(Guid customerId, CancellationToken ct = default) =>
        _db.Onboardings.AsNoTracking()
            .AnyAsync(o => o.CustomerId == customerId
                && o.Route == OnboardingRoute.Wizard
                && o.Status != OnboardingStatus.Completed && o.Status != OnboardingStatus.Cancelled, ct);

    /// <summary>The wizard with this client, started the first time.</summary>
    public async Task<ClientOnboarding> EnsureAsync(Guid customerId, string byName,
        CancellationToken ct = default)
    {
        var onboarding = await _onboarding.ActiveForAsync(customerId, ct);
        return onboarding ?? await _onboarding.StartForCustomerAsync(
            customerId, OnboardingRoute.Wizard, byName, ct);
    }

    /// <summary>The counter only moves forward: a step at or below the one already reached
    /// writes nothing.</summary>
    public async Task ReachedAsync(ClientOnboarding o, int step, string byName,
        CancellationToken ct = default)
    {
        // Steps only count upward: reopening an earlier step never lowers the counter and writes
        // no audit event. A step at or below the one reached (for example going back from 4 to 2)
        // returns here without saving.
        if (step <= o.AdvisorStep)
        {
            return;
        }
        // The clamp keeps the stored step within 1..5 even if a caller passes, say, 9; that call
        // then records step 5 only once, because the next call with 9 is below or at 5 after the
        // first write.
        o.AdvisorStep = Math.Clamp(step, CompanyStep, InviteStep);
        o.UpdatedAt = _clock.GetUtcNow();
        _audit.Add(StepEvent, o.CustomerId, nameof(ClientOnboarding), o.Id.ToString(),
            new { Step = o.AdvisorStep }, null, byName);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>The step after <paramref name="step"/>: a client without a structure skips
    /// the structure step.</summary>
    public async Task<int> NextAsync(Guid customerId, int step, CancellationToken ct = default)
    {
        var next = step + 1;
        // Only the move from step 2 to step 3 looks up the legal form; every other step just adds
        // one. From step 2 a client without a structure goes straight to 4.
        if (next == StructureStep)
        {
            // The client's own legal form decides whether there is a structure step:
            // an individual has none at all (§1a).
            var entry = await _db.Customers.AsNoTracking()
                .Where(x => x.Id == customerId)
                .Select(x => new
                {
                    x.IsZzp,
                    Form = x.Profile != null ? x.Profile.LegalForm : LegalForm.Unknown
                })
                .SingleAsync(ct);
            if (!HasStructure(entry.Form, entry.IsZzp))
            {
                next++;
            }
        }
        // Step 5 is the last one: NextAsync(…, 5) and NextAsync(…, 4) for a client without a
        // structure both return 5, never 6.
        return Math.Min(next, InviteStep);
    }

    /// <summary>The persons panel: everyone with a current role at the company, plus the
    /// contact person of the wizard.</summary>
    public async Task<List<WizardPerson>> PeopleAsync(Guid customerId, ClientOnboarding o,
        CancellationToken ct = default)
    {
        var today = DateOnly.FromDateTime(_clock.GetUtcNow().UtcDateTime);
        // One query per person would not scale: the panel holds every role of
        // the company, so one query it is, grouped afterwards.
        var roleRows = await _db.PersonCompanyRoles.AsNoTracking()
            .Where(r => r.CustomerId == customerId
                && (r.EndDate == null || r.EndDate >= today))
            .Select(r => new
            {
                r.Id,
                r.PersonId,
                DisplayName = r.Person.DisplayName ?? "",
                Email = r.Person.Email,
                r.Role,
                r.SharePercent
            })
            .ToListAsync(ct);
        var panel = roleRows.GroupBy(r => r.PersonId)
            .Select(g => new WizardPerson(
                g.Key,
                g.First().DisplayName,
                g.First().Email,
                g.Any(r => r.Role == CompanyRole.Contact),
                g.Select(r => (r.Id, r.Role, r.SharePercent)).ToList()))
            .ToList();
        // The contact person shows in the panel even without a role of his own.
        var contact = o.ContactPersonId;
        if (contact.HasValue && !panel.Any(p => p.PersonId == contact.Value))
        {
            var person = await _db.Persons.AsNoTracking()
                .Where(p => p.Id == contact.Value)
                .SingleOrDefaultAsync(ct);
            if (person != null)
            {
                panel.Add(new WizardPerson(person.Id, person.DisplayName, person.Email, true,
                    []));
            }
        }
        return panel.OrderBy(p => p.Name, DisplayOrder.Comparer()).ToList();
    }

    /// <summary>The type ahead field of the second step: names with their birth date and
    /// address, so that several people with the same name can be told apart. Deceased and
    /// hidden people are not safe to add (like in every other search).</summary>
    public async Task<List<(Guid Id, string Name, string Extra)>> SearchPeopleAsync(string? search,
        CancellationToken ct = default)
    {
        var query = _db.Persons.AsNoTracking()
            .Where(p => p.DateOfDeath == null && !p.HiddenFromLists);
        if (!string.IsNullOrWhiteSpace(search))
        {
            var like = ListSearch.Pattern(search);
            query = query.Where(p =>
                EF.Functions.Like(AppDbContext.Fold(p.DisplayName), like, "\\")
                || (p.City != null && EF.Functions.Like(AppDbContext.Fold(p.City), like, "\\")));
        }
        var rows = await query.OrderBy(p => AppDbContext.Fold(p.DisplayName))
            .Take(50)
            .Select(p => new { p.Id, Name = p.DisplayName, p.City, p.DateOfBirth })
            .ToListAsync(ct);
        return rows.Select(p => (p.Id,
                p.Name ?? "",
                Extra: string.Join(" · ", new[] { p.DateOfBirth?.ToString("d", CultureInfo.CurrentCulture), p.City }
                    .OfType<string>())))
            .ToList();
    }
    /// <summary>The person field gets a name too: nameless people cannot be added,
    /// and the email is checked here too, not only where the questionnaire goes out.
    /// In the portal: the advisor can call the person up immediately.</summary>
    public Task<string?> AddPersonAsync(ClientOnboarding o, Guid? personId, string? name,
        string? email, CompanyRole role, decimal? share, bool contact,
        CancellationToken ct = default) =>
        AddPersonAsync(o, personId, name, email, new[] { role }, share, contact, ct);

    /// <summary>One role to many: a person often combines several (director and
    /// shareholder at once), and one add then gives them all at the same time.</summary>
    public async Task<string?> AddPersonAsync(ClientOnboarding o, Guid? personId,
        string? name, string? email, IReadOnlyList<CompanyRole> roles, decimal? share,
        bool contact, CancellationToken ct = default)
    {
        var customer = await _db.Customers.AsNoTracking()
            .SingleAsync(c => c.Id == o.CustomerId, ct);
        // No audit events of their own: the underlying services write events per added
        // person and per added role, the wizard step counter only moves through the
        // explicit steps.
        email = Clean(email)?.ToLowerInvariant();
        if (email != null && new EmailAddressAttribute().IsValid(email) is false)
        {
            return _localizer["Fill in a valid email address, or leave it empty."];
        }
        // A null share passes; only values below 0 or above 100 are refused, so 0 and 100 are both
        // allowed.
        if (share is < 0 or > 100)
        {
            return _localizer["A share is between 0 and 100 %."];
        }
        Person? person;
        if (personId.HasValue)
        {
            person = await _db.Persons.SingleOrDefaultAsync(p => p.Id == personId, ct);
            if (person == null)
            {
                return _localizer["Choose a person and a company."];
            }
            // An existing address is kept: the wizard only fills in an email where the person had
            // none, and then saves at once so the login check below sees it.
            if (email != null && string.IsNullOrWhiteSpace(person.Email)) // add, don't overwrite
            {
                person.Email = email;
                person.UpdatedAt = _clock.GetUtcNow();
                _audit.Add("person.updated", customer.Id, nameof(Person), person.Id.ToString(),
                    new { person.DisplayName, Fields = new[] { "Email" } });
                await _db.SaveChangesAsync(ct);
                // he may log in with this address with immediate effect, not at the next start (§5b.5)
                AccessChanges.NoteEmail(_http.HttpContext, person.Id);
            }
        }
        else
        {
            var (first, surname, rest) = PersonNames.Split(name);
            // An empty name, or one with only a surname part, is refused, as is any name longer
            // than 200 characters after trimming.
            if (first.Length + rest.Length == 0 || name?.Trim().Length > 200)
            {
                return _localizer["Fill in the person's name."];
            }
            // Only what the wizard offers: name and email; the other details come in
            // with the person screens.
            person = await _persons.CreateAsync(new PersonInput(
                null, first, surname, rest.Length == 0 ? first : rest, null, null, null, email,
                null, null, null, null, null, "NL", customer.AccountManagerId, null, null, null,
                Gender.Unknown), ct);
        }
        var form = await FormAsync(customer.Id, ct);
        var errors = new List<string>();
        // The contact role is never added through the role loop; it goes through AddContactAsync,
        // which first checks for a current contact role.
        var wanted = roles.Where(r => r != CompanyRole.Contact).Distinct().ToList();
        // Skip roles the person already holds: duplicate-role errors ("already has the
        // role") sounded like a failure and hid that everything was already there.
        foreach (var role in wanted)
        {
            // This check covers only current roles of the person here, so an ended role of the
            // same kind gets a new row.
            var today = DateOnly.FromDateTime(_clock.GetUtcNow().UtcDateTime);
            if (await _db.PersonCompanyRoles.AnyAsync(r => r.PersonId == person.Id
                    && r.CustomerId == customer.Id && r.Role == role
                    && (r.EndDate == null || r.EndDate >= today), ct))
            {
                continue;
            }
            var (error, _) = await _persons.AddRoleWithNoticeAsync(new RoleInput(person.Id, customer.Id, role,
                ShareBalance.Editable(role, form) ? share : null, false, null, null, null), ct);
            if (error != null)
            {
                errors.Add(error);
            }
        }
        // All requested roles failed: the person was still created or updated above, but the
        // caller gets only the errors and no contact role is added. When only some roles fail, the
        // contact step still runs and the partial errors are returned below.
        if (wanted.Count > 0 && errors.Count == wanted.Count)
        {
            return string.Join(" ", errors);
        }
        // The contact information lives in the person's Contact role.
        if (contact || roles.Contains(CompanyRole.Contact))
        {
            await AddContactAsync(o, person.Id, ct);
        }
        return errors.Count == 0 ? null : string.Join(" ", errors);
    }

    /// <summary>Editing a row of the panel (ticket 3.10, §8a list with edit): email, roles,
    /// share and contact; roles that are no longer ticked are removed.</summary>
    public async Task<string?> EditPersonAsync(
        ClientOnboarding o, Guid personId, string? email,
        IReadOnlyList<CompanyRole> roles, decimal? share, bool contact,
        CancellationToken ct = default)
    {
        email = Clean(email)?.ToLowerInvariant();
        if (email != null && new EmailAddressAttribute().IsValid(email) is false)
        {
            return _localizer["Fill in a valid email address, or leave it empty."];
        }
        if (share is < 0 or > 100)
        {
            return _localizer["A share is between 0 and 100 %."];
        }
        var today = DateOnly.FromDateTime(_clock.GetUtcNow().UtcDateTime);
        var current = await _db.PersonCompanyRoles.AsNoTracking()
            .Where(r => r.PersonId == personId && r.CustomerId == o.CustomerId
                && (r.EndDate == null || r.EndDate >= today))
            .ToListAsync(ct);
        var person = await _db.Persons.SingleOrDefaultAsync(p => p.Id == personId, ct);
        // Only people of this very company: someone with a current role here, or its
        // contact person. Rows of a foreign identity can never be touched from here.
        if (person == null || (current.Count == 0 && o.ContactPersonId != personId))
        {
            return _localizer["Person not found."];
        }
        var wanted = roles.Where(r => r != CompanyRole.Contact).Distinct().ToList();
        contact |= roles.Contains(CompanyRole.Contact);
        var form = await FormAsync(o.CustomerId, ct);
        var errors = new List<string>();
        var changes = new List<string>();
        // The stored address is compared in the same normalized form (trimmed, lowercased, empty
        // as null), so a difference only in case or whitespace is not treated as a change.
        if (email != (string.IsNullOrWhiteSpace(person.Email) ? null : person.Email.Trim().ToLowerInvariant()))
        {
            person.Email = email;
            person.UpdatedAt = _clock.GetUtcNow();
            _audit.Add("person.updated", o.CustomerId, nameof(Person), person.Id.ToString(),
                new { person.DisplayName, Fields = new[] { nameof(Person.Email) } });
            await _db.SaveChangesAsync(ct);
            changes.Add(nameof(Person.Email));
            // new address: the person keeps his access immediately, not at the next start (§5b.5)
            if (email != null)
            {
                AccessChanges.NoteEmail(_http.HttpContext, person.Id);
            }
        }
        // Roles that are no longer ticked go.
        foreach (var role in current.Where(r => r.Role != CompanyRole.Contact
                     && !wanted.Contains(r.Role)))
        {
            await _persons.RemoveRoleAsync(role.Id, ct);
            changes.Add($"-{role.Role}");
        }
        // The share editor of the panel adjusts one holder at a time: each share
        // role with another percentage adopts the new value. UpdateRoleAsync
        // with the given role id, so an unchanged kind below is never newly created.
        foreach (var role in current.Where(r => wanted.Contains(r.Role)
                     && ShareBalance.Editable(r.Role, form) && r.SharePercent != share))
        {
            var error = await _persons.UpdateRoleAsync(role.Id, share, role.IsUbo, role.Title,
                role.StartDate, role.EndDate, ct);
            if (error != null)
            {
                errors.Add(error);
            }
            else
            {
                changes.Add($"%{role.Role}");
            }
        }
        // Roles that are ticked but not currently held are added; one ended earlier counts as not
        // held and gets a new row.
        foreach (var role in wanted.Where(w => current.All(r => r.Role != w)))
        {
            var (error, _) = await _persons.AddRoleWithNoticeAsync(new RoleInput(personId, o.CustomerId, role,
                ShareBalance.Editable(role, form) ? share : null, false, null, null, null), ct);
            if (error != null)
            {
                errors.Add(error);
            }
            else
            {
                changes.Add($"+{role}");
            }
        }
        // The contact role is switched from the current roles: ticking adds it once, unticking
        // removes every current contact row of this person.
        var hasContact = current.Any(r => r.Role == CompanyRole.Contact);
        if (contact && !hasContact)
        {
            await AddContactAsync(o, personId, ct);
            changes.Add("+Contact");
        }
        else if (!contact && hasContact)
        {
            foreach (var role in current.Where(r => r.Role == CompanyRole.Contact))
            {
                await _persons.RemoveRoleAsync(role.Id, ct);
            }
            changes.Add("-Contact");
        }
        // The edit event is written even when nothing changed or everything failed; Changes then
        // stays empty and Errors lists the failures.
        _audit.Add(PersonEditedEvent, o.CustomerId, nameof(Person), personId.ToString(),
            new { person.DisplayName, Changes = changes, Errors = errors });
        await _db.SaveChangesAsync(ct);
        return errors.Count == 0 ? null : string.Join(" ", errors);
    }

    /// <summary>Gives the person the contact role at this company, unless he already
    /// holds it.</summary>
    public async Task AddContactAsync(ClientOnboarding o, Guid personId, CancellationToken ct = default)
    {
        if (!await IsContactAsync(o.CustomerId, personId, ct))
        {
            await _persons.AddRoleWithNoticeAsync(new RoleInput(personId, o.CustomerId, CompanyRole.Contact,
                null, false, null, null, null), ct);
        }
    }

    private async Task<bool> IsContactAsync(Guid customerId, Guid personId,
        CancellationToken ct)
    {
        var today = DateOnly.FromDateTime(_clock.GetUtcNow().UtcDateTime);
        // An ended contact role does not count, so such a person gets a new contact role.
        return await _db.PersonCompanyRoles.AsNoTracking().AnyAsync(r =>
            r.PersonId == personId && r.CustomerId == customerId
            && r.Role == CompanyRole.Contact
            && (r.EndDate == null || r.EndDate >= today), ct);
    }

    /// <summary>
    /// A company without a profile yields the default LegalForm value.
    /// </summary>
    private Task<LegalForm> FormAsync(Guid customerId, CancellationToken ct) =>
        _db.CompanyProfiles.AsNoTracking().Where(p => p.CustomerId == customerId)
            .Select(p => p.LegalForm).SingleOrDefaultAsync(ct);

    /// <summary>
    /// The third step: the UBOs the structure yields under the current compliance regime,
    /// and those whose share is still unknown.
    /// </summary>
    public async Task<WizardUbos> UbosAsync(Guid customerId, CancellationToken ct = default)
    {
        var regime = await _wwft.RegimeAsync(ct);
        var companies = await _wwft.UboCompaniesAsync(customerId, ct);
        var found = UboFinder.Find(customerId, companies, regime);
        return new WizardUbos(regime, found, UboFinder.ShareUnknown(customerId, companies, found));
    }

    /// <summary>
    /// Full data in the wizard: who is the contact person decides the invitation letter
    /// and the contact information (§2a), not an emailless placeholder.
    /// </summary>
    public async Task SetContactAsync(ClientOnboarding o, Guid personId, CancellationToken ct = default)
    {
        var person = await _db.Persons.AsNoTracking()
            .SingleAsync(p => p.Id == personId, ct);
        // A person without an email keeps the onboarding's existing contact address instead of
        // blanking it.
        var email = string.IsNullOrWhiteSpace(person.Email) ? o.ContactEmail
            : person.Email.Trim().ToLowerInvariant();
        // Nothing changes and no audit event is written when the same person, name and email are
        // set again.
        if (o.ContactPersonId == person.Id && o.ContactName == person.DisplayName
            && o.ContactEmail == email)
        {
            return;
        }
        o.ContactPersonId = person.Id;
        o.ContactName = person.DisplayName;
        o.ContactEmail = email;
        o.UpdatedAt = _clock.GetUtcNow();
        _audit.Add("onboarding.contact_set", o.CustomerId, nameof(ClientOnboarding), o.Id.ToString(),
            new { person.DisplayName, person.Id });
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Removing a role from the panel: only roles of this company.
    /// </summary>
    public async Task<bool> RemoveRoleAsync(Guid customerId, Guid roleId,
        CancellationToken ct = default)
    {
        // The panel shows only roles of this company: a foreign identity's role id carries
        // no row here and is declined in any case (it may never be removed from outside).
        if (!await _db.PersonCompanyRoles.AnyAsync(r => r.Id == roleId && r.CustomerId == customerId, ct))
        {
            return false;
        }
        return await _persons.RemoveRoleAsync(roleId, ct);
    }

    /// <summary>The files card: the ZIP members, the uploaded files with or without proposal.</summary>
    public async Task<FileProposals> ProposalsAsync(Guid customerId, CancellationToken ct = default)
    {
        // KvK extracts: the five newest recognitions, one per upload.
        var extractions = await _db.DocumentRecognitions.AsNoTracking()
            .Where(r => r.CustomerId == customerId && r.DocumentType == "kvk-extract")
            .OrderByDescending(r => r.QueuedAt)
            .Select(r => new { r.Id, r.FileName, r.UploadId, HasText = r.Text != null })
            .Take(5)
            .ToListAsync(ct);
        // All uploads are loaded, but only those not in a finished status count as open below.
        var uploads = await _db.BulkIntakes.AsNoTracking()
            .Where(b => b.CustomerId == customerId)
            .OrderByDescending(b => b.CreatedAt)
            .Select(b => new { b.Id, b.FileName, b.Status })
            .ToListAsync(ct);
        // Everything still in progress counts: it shows up as running under the wizard too.
        var open = uploads.Where(i => !BulkIntakeService.Finished.Contains(i.Status))
            .Select(i => i.Id).ToList();
        var items = await _db.BulkIntakeItems.AsNoTracking()
            .Where(i => open.Contains(i.BulkIntakeId) && i.DocumentType == "kvk-extract"
                && i.DuplicateOfId == null)
            .Select(i => new { i.Id, FileName = i.FileName })
            .Take(5)
            .ToListAsync(ct);
        var people = await _db.BulkIntakePersons.AsNoTracking()
            .Where(p => open.Contains(p.BulkIntakeId)
                && (p.Decision == BulkPersonDecision.Open || p.Decision == BulkPersonDecision.Chosen))
            .OrderBy(p => p.Name)
            .ToListAsync(ct);
        // ID sides hidden by their pair do not count.
        var pairs = await IdDocumentSides.PairsAsync(_db, [customerId], ct);
        var hiddenSides = pairs.Hidden;
        var ids = await _db.WwftIdDocuments.AsNoTracking()
            .Where(d => d.CustomerId == customerId && d.Status == WwftIdDocumentStatus.Proposed)
            .Select(d => d.Id)
            .ToListAsync(ct);
        // Pending ID documents hidden as the other side of a pair are not counted, so a front and
        // back pair counts once.
        var visibleIds = ids.Count(id => !hiddenSides.Contains(id));

        var extracts = new List<FileExtract>();
        var hasPayload = false;
        // One extract per upload, newest first. Only the first one with recognized text is read,
        // so at most one preview query runs per call.
        foreach (var e in extractions.DistinctBy(e => e.UploadId))
        {
            if (!hasPayload && e.HasText)
            {
                hasPayload = true;
                var text = await _db.DocumentRecognitions.AsNoTracking()
                    .Where(r => r.Id == e.Id).Select(r => r.Text).SingleAsync(ct);
                var preview = await _extractImport.PreviewFromTextAsync(customerId, text!, ct);
                // A text that yields no preview falls through and the extract is listed unread,
                // like one without text.
                if (preview != null)
                {
                    extracts.Add(new FileExtract(e.FileName, e.UploadId, null)
                        { Read = true, Payload = preview.Payload, Suggestions = Suggestions(preview) });
                    continue;
                }
            }
            extracts.Add(new FileExtract(e.FileName, e.UploadId, null));
        }
        // Extract items of still-running uploads are listed after the recognized extracts, with
        // their item id instead of an upload id.
        extracts.AddRange(items.Select(e => new FileExtract(e.FileName, null, e.Id)));

        return new FileProposals(extracts,
            people.Select(p => new FilePersonProposal(
                    p.BulkIntakeId, p.Id, p.Name, p.Role, p.SharePercent, p.Sources,
                    p.Decision == BulkPersonDecision.Chosen))
                .ToList(),
            uploads.Where(i => open.Contains(i.Id))
                .Select(i => (i.Id, i.FileName)).ToList(),
            visibleIds);
    }

    /// <summary>
    /// The KvK rows as suggestions for the wizard card (ticket 3.19): natural persons not
    /// yet recorded, and shareholding legal persons as a parent company with their director.
    /// </summary>
    public static List<ExtractSuggestion> Suggestions(ExtractPreview preview)
    {
        var result = new List<ExtractSuggestion>();
        foreach (var r in preview.Rows)
        {
            if (r.Entry.IsOrganisation)
            {
                // Only a shareholding organisation offered as a parent becomes a suggestion; other
                // organisation rows are skipped.
                if (r.OfferParent && r.Entry.Role is ExtractRole.SoleShareholder or ExtractRole.Shareholder)
                {
                    // The director is the row marked as the same entity as this organisation and
                    // offered as its director; without one, director stays null.
                    var director = preview.Rows.FirstOrDefault(x =>
                        x.SameAsRow == r.Index && x.OfferParentDirector)?.Index;
                    result.Add(new ExtractSuggestion(r.Index, r.CompanyName ?? r.Entry.Name,
                        r.Role, r.Share, true,
                        r.CompanyId == null ? null : r.CompanyName, "",
                        !preview.NeedsConfirmation, r.OfferCreate, director));
                }
                continue;
            }
            // A row already recorded is still suggested when a replacement is proposed.
            if (r.AlreadyRecorded && !r.ProposeReplace)
            {
                continue; // already in place: nothing to suggest again
            }
            // A row counts as the same person only without confirmation need or replacement, when
            // the birth date does not differ, and when there is a match or no options to choose
            // from.
            var same = !preview.NeedsConfirmation && !r.ProposeReplace && r.SameNameOtherBirthDate == false
                && (r.Match != null || r.Options.Count == 0);
            result.Add(new ExtractSuggestion(r.Index, r.Entry.Name, r.Role, r.Share, false,
                r.Match?.Name, r.Choice, same, false, null));
        }
        return result;
    }

    /// <summary>One confirmed file person becomes a real person with a role, like the
    /// panel's take button of an open suggestion (3.26).</summary>
    public async Task<string?> ConfirmFilePersonAsync(DocumentRequestViewer viewer, Guid userId,
        Guid customerId, Guid intakeId, Guid rowId, CancellationToken ct = default)
    {
        // The intake has to belong to this customer and the row to this intake; otherwise the same
        // "not found" message is thrown.
        var intake = await _db.BulkIntakes.SingleOrDefaultAsync(
            b => b.Id == intakeId && b.CustomerId == customerId, ct)
            ?? throw new BulkIntakeException(_localizer["Person not found."]);
        var row = await _db.BulkIntakePersons.SingleOrDefaultAsync(
            p => p.Id == rowId && p.BulkIntakeId == intakeId, ct)
            ?? throw new BulkIntakeException(_localizer["Person not found."]);
        // A row that is still open counts as chosen once it is confirmed.
        if (row.Decision == BulkPersonDecision.Open)
        {
            row.Decision = BulkPersonDecision.Chosen;
            await _db.SaveChangesAsync(ct);
        }
        var card = (await _bulkWizard.OwnerCardsAsync(intake, ct)).FirstOrDefault(c => c.Row.Id == rowId)
            ?? throw new BulkIntakeException(_localizer["Person not found."]);
        return await _bulkWizard.ConfirmOwnerAsync(viewer, userId, intakeId, rowId,
            new BulkOwnerInput(card.Best?.PersonId, card.RoleCode, card.Share, card.DateOfBirth,
                card.Address?.Street, card.Address?.HouseNumber, card.Address?.Postcode,
                card.Address?.City, null, card.PartnerKind), ct);
    }

    /// <summary>
    /// The wizard's other way into the Wwft file (backlog "prefill the Wwft file from other
    /// sources"): the representative and the purpose proposal fill fields that are still
    /// empty, everything else stays the form's business.
    /// Silent: the wizard refreshes the file's own card after this step.
    /// </summary>
    public async Task PrefillWwftAsync(Guid customerId, string byName, CancellationToken ct = default)
    {
        var view = await _wwft.LoadAsync(customerId, ct);
        // A missing file view or an unknown legal form means nothing can be proposed yet.
        if (view is null or { LegalForm: LegalForm.Unknown })
        {
            return;
        }
        var now = _clock.GetUtcNow();
        var file = await _wwft.FileAsync(customerId, byName, ct);
        var changed = new List<string>();
        // Only empty fields are filled: a representative or purpose already there is never
        // replaced.
        if (string.IsNullOrWhiteSpace(file.RepresentativeName)
            && view.RepresentativeSuggestion is { } rep && !WwftAutoFill.ActsInPerson(view.LegalForm))
        {
            WwftAutoFill.ApplyRepresentative(file, rep.Name, false, rep, byName, now, _audit);
            changed.Add("Representative");
        }
        if (string.IsNullOrWhiteSpace(file.Purpose))
        {
            var purpose = WwftAutoFill.ProposePurpose(
                await WwftAutoFill.PurposeFactsAsync(_db, customerId, now, ct), _localizer);
            if (!string.IsNullOrWhiteSpace(purpose)
                && WwftAutoFill.UseProposal(file, purpose, false, byName, now, _audit))
            {
                changed.Add(nameof(WwftFile.Purpose));
            }
        }
        // A file created by FileAsync just now is kept even when no field was filled.
        if (changed.Count > 0 || _db.Entry(file).State == EntityState.Added)
        {
            // A newly created file is saved even when nothing was filled in.
            _wwft.Touch(file, byName, new { Fields = changed, Source = "new company wizard" });
            await _db.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// The structure certainty check (ticket 3.21): the points that still block an export of
    /// the Wwft file — legal form, people, UBOs, the structure rules and the IDs of UBOs and
    /// the representative — and whether the structure draft still has empty boxes.
    /// </summary>
    public async Task<WwftReadiness> WwftReadinessAsync(Guid customerId, CancellationToken ct = default)
    {
        var view = await _wwft.LoadAsync(customerId, ct);
        if (view == null)
        {
            // No file view gives an empty list, which has no blocking items.
            return new WwftReadiness([]);
        }
        var form = view.LegalForm;
        // A natural person needs no UBOs and no structure at all (§1a, ticket 3.10).
        var zzp = await _db.Customers.AsNoTracking().Where(x => x.Id == customerId)
            .Select(x => x.IsZzp).SingleAsync(ct);
        // A legal form without a structure, or a zzp client, skips the UBO, structure and draft
        // checks.
        var natural = !HasStructure(form, zzp);
        var items = new List<WwftReadinessItem>
        {
            new("Legal form", form != LegalForm.Unknown, true),
            new("People with their roles", view.People.Count > 0, true)
        };
        if (!natural)
        {
            items.Add(new("UBOs: owners and their percentages",
                view.Ubos.Count > 0 && view.UbosShareUnknown.Count == 0, true));
        }
        if (!natural && form != LegalForm.Unknown)
        {
            var issues = await _structure.IssuesAsync(customerId, ct: ct);
            items.Add(new WwftReadinessItem("Structure fits the legal form (Dutch law)",
                !issues.Any(i => i.Severity != IssueSeverity.Advice && i.Code != "contact.missing"), true));
        }
        // IDs: the real UBOs, the client himself (for an individual also the owner) and
        // the representative, recorded or suggested.
        var representative = view.File?.RepresentativePersonId is { } representativeId
            ? new[] { representativeId }
            : view.RepresentativeSuggestion is { } suggestion && !WwftAutoFill.ActsInPerson(form)
                ? new[] { suggestion.PersonId }
                : Array.Empty<Guid>();
        // Pseudo UBOs have no person to identify and are left out; duplicates are removed so one
        // person counts once.
        var ids = view.Ubos.Where(u => !u.IsPseudo).Select(u => u.PersonId)
            .Concat(view.People.Where(p => p.Roles.Contains(CompanyRole.Self)
                    || (natural && p.Roles.Contains(CompanyRole.Owner)))
                .Select(p => p.PersonId))
            .Concat(representative)
            .Distinct()
            .ToList();
        // A person counts as identified by an extracted ID document or by a person check with an
        // identity method; the union is made distinct so both together still count once.
        var identified = await _db.WwftIdDocuments.AsNoTracking()
            .Where(d => d.CustomerId == customerId && d.Status == WwftIdDocumentStatus.Confirmed
                && d.PersonId != null && ids.Contains(d.PersonId.Value))
            .Select(d => d.PersonId!.Value)
            .Concat(_db.WwftPersonChecks.AsNoTracking()
                .Where(c => c.CustomerId == customerId && ids.Contains(c.PersonId)
                    && c.IdentityMethod != WwftVerificationMethod.None)
                .Select(c => c.PersonId))
            .Distinct()
            .CountAsync(ct);
        items.Add(new WwftReadinessItem(natural ? "ID of the client" : "ID of the UBOs and the representative",
            ids.Count > 0 && identified >= ids.Count, true));
        if (!natural && form != LegalForm.Unknown)
        {
            // Empty boxes in the client's planned structure are not required for the export.
            var draft = await _db.Customers.AsNoTracking()
                .Where(x => x.Id == customerId).Select(x => x.StructureDraft).SingleAsync(ct);
            items.Add(new WwftReadinessItem("Structure without empty boxes",
                StructureDraft.Read(draft).Boxes.Count == 0, false));
        }
        return new WwftReadiness(items);
    }

    /// <summary>
    /// Turns a company that was only part of a structure into a client (§8a, ticket 3.17):
    /// the audit event carries the moment from which the quarter billing counts the company,
    /// even though its WWFT file may already have run before. Its SharePoint folder is
    /// created as well.
    /// </summary>
    public async Task<(string? Error, string Message)> MakeClientAsync(Guid customerId, CancellationToken ct = default)
    {
        var edit = await _companyData.BeginAsync(customerId, new ProfileActor(Guid.Empty, "", false), "make-client", ct);
        // Only a structure-only company can be turned into a client; any other status, or no edit,
        // gives the "already a client" message.
        if (edit is not { Customer.Status: CustomerStatus.StructureOnly })
        {
            return (_localizer["This company is a client already."], "");
        }
        // Only while the license still allows another client.
        if (await _creation.CheckLicenseAsync(ct) is { } blocked)
        {
            return (blocked, "");
        }
        _companyData.Set(edit, nameof(Customer.Status), nameof(CustomerStatus.Active), true);
        _companyData.Record(edit, new CompanyCommit { AuditEvent = MadeClientEvent,
            AuditDetails = new { edit.Customer.DisplayName, Before = nameof(CustomerStatus.StructureOnly) } });
        // The status and audit event are saved before the folder is made: a folder failure still
        // leaves a client, and the message says the folder is not ready.
        await _db.SaveChangesAsync(ct);
        var folder = await _creation.EnsureFolderAsync(edit.Customer.Id, ct);
        return (null, _localizer["{0} is a client now.", edit.Customer.DisplayName] + " "
            + (folder.Ok ? _localizer["Its SharePoint folder is ready."]
                : _localizer["The SharePoint folder was not created yet: {0}", folder.Message]));
    }

    /// <summary>
    /// Whitespace-only input becomes null; inner control characters are dropped after trimming.
    /// </summary>
    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : new string(value.Trim().Where(c => !char.IsControl(c)).ToArray());
}
