using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using CustomerPortal.Data;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.SelfService;
using CustomerPortal.Services.Wwft;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Licensing;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.Onboarding;

/// <summary>
/// The step order of the onboarding — structuring the relationship one step at a time, with as
/// much as possible beforehand from the KvK and the financier.
/// </summary>
public partial class OnboardingService(AppDbContext db, AuditLog audit, InvitationService invitations,
    PersonProposals proposals, PersonService persons, CompanyCreation creation, DocumentRequestService requests,
    WwftSettingsStore wwftSettings, BrandingCache branding, LanguageSettings languages, LicenseService licenses,
    Notifier notifier,
    IDataProtectionProvider protection, IOptions<PortalOptions> options, TimeProvider clock,
    IStringLocalizer<SharedResource> L, StructureValidation structure, PortalAccess portalAccess,
    Persons.StakeholderIds stakeholders, KnownAcross known, RestrictedMode restricted)
{
    public const string Started = "onboarding.started";
    public const string StepSaved = "onboarding.step_saved";
    public const string Invited = "onboarding.invited";
    public const string ReminderQueued = "onboarding.reminder_queued";
    public const string SubmittedEvent = "onboarding.submitted";
    public const string CompletedEvent = "onboarding.completed";
    public const string CancelledEvent = "onboarding.cancelled";
    public const string ReopenedEvent = "onboarding.reopened";
    public const string DocumentNamed = "onboarding.document_named";

    /// <summary>A reminder goes out every this many days. One setting, nowhere else a figure.</summary>
    public const string ReminderDaysKey = "Onboarding:ReminderDays";
    /// <summary>The fallback value. Seven days leaves the client time; stepping in twice is enough — the third reminder is pestering.</summary>
    public const int DefaultReminderDays = 7;
    public const int MaxReminders = 2;

    private DateOnly Today() => DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);

    public Task<int> ReminderDaysAsync(CancellationToken ct = default)
        => ReminderDaysAsync(db, ct);

    /// <summary>The number of days, without anything injected — the background job uses it too,
    /// from a DbContext of its own. Wrong or missing reverts to the default, rather than silently scheduling nothing.</summary>
    public static async Task<int> ReminderDaysAsync(AppDbContext db, CancellationToken ct = default)
    {
        // InvariantCulture: the setting is always written and read in the same culture-neutral form.
        var raw = await db.Settings.AsNoTracking()
            .Where(s => s.Key == ReminderDaysKey).Select(s => s.Value).SingleOrDefaultAsync(ct);
        // Only plain digits parse under NumberStyles.None, so a sign, spaces or a thousands
        // separator fall back to 7, as do 0 and anything above 60. The writer clamps to the same
        // 1–60 range, so a stored value it wrote always reads back unchanged.
        return int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var v)
            && v is >= 1 and <= 60 ? v : DefaultReminderDays;
    }

    public async Task SetReminderDaysAsync(int days, Guid? byUserId, CancellationToken ct = default)
    {
        // Out-of-range input is clamped rather than rejected: 0 is stored as 1 and 90 as 60, and
        // the audit records the clamped figure.
        days = Math.Clamp(days, 1, 60);
        var s = await db.Settings.SingleOrDefaultAsync(x => x.Key == ReminderDaysKey, ct);
        // The first save creates the row; after that the single row under this key is updated in
        // place, and the reader's SingleOrDefault depends on there never being two.
        if (s is null) db.Settings.Add(s = new Setting { Key = ReminderDaysKey });
        var was = s.Value;
        s.Value = days.ToString(CultureInfo.InvariantCulture); s.UpdatedAt = clock.GetUtcNow(); s.UpdatedByUserId = byUserId;
        audit.Add("onboarding_settings.changed", null, null, null, new { Days = days, Was = was });
        await db.SaveChangesAsync(ct);
    }

    public Task<ClientOnboarding?> ActiveForAsync(Guid customerId, CancellationToken ct = default)
        => db.Onboardings.Where(o => o.CustomerId == customerId && o.Status != OnboardingStatus.Completed && o.Status != OnboardingStatus.Cancelled)
            .OrderByDescending(o => o.CreatedAt).FirstOrDefaultAsync(ct);

    /// <summary>Opens the onboarding if there is not already one open — of what use is a second?</summary>
    public async Task<ClientOnboarding> StartForCustomerAsync(Guid customerId, OnboardingRoute route, string? byName, CancellationToken ct = default)
    {
        // An open onboarding is returned as it stands, so the route and byName passed in are
        // ignored for it and no Started event is written. Calling this twice gives the same
        // onboarding.
        if (await ActiveForAsync(customerId, ct) is { } existing) return existing;
        var now = clock.GetUtcNow();
        var onboarding = new ClientOnboarding
        {
            Id = Guid.NewGuid(), CustomerId = customerId, Route = route,
            Status = OnboardingStatus.Open, CreatedAt = now, CreatedByName = byName, UpdatedAt = now
        };
        // The first contact follows the company: a private client has one; with a company it is the
        // first filled-in person — otherwise the intake e-mail, which the company record always has.
        var profileEmail = await db.CompanyProfiles.AsNoTracking().Where(p => p.CustomerId == customerId)
            .Select(p => p.Email).SingleOrDefaultAsync(ct);
        // Only the earliest person linked to the client is taken. When there is none, the contact
        // stays empty apart from the profile e-mail, which may be null as well.
        var person = await db.Persons.AsNoTracking().Where(p => p.ClientCustomerId == customerId)
            .OrderBy(p => p.CreatedAt).FirstOrDefaultAsync(ct);
        onboarding.ContactPersonId = person?.Id;
        onboarding.ContactName = person?.DisplayName;
        // The person's own e-mail wins over the profile e-mail; the profile e-mail only fills in
        // when the person has none.
        onboarding.ContactEmail = person?.Email ?? profileEmail;
        db.Onboardings.Add(onboarding);
        audit.Add(Started, customerId, "ClientOnboarding", onboarding.Id.ToString(), new { Route = route.ToString() }, null, byName);
        await db.SaveChangesAsync(ct);
        return onboarding;
    }

    /// <summary>
    /// A new client with an onboarding in one go: the client's card, someone to speak with, and the
    /// onboarding with its invitation — instead of a roundtrip between two pages that each knew
    /// only half of it. An existing customer is not touched; for that there is StartForCustomerAsync.
    /// </summary>
    public async Task<(string? Error, ClientOnboarding? Onboarding)> StartNewAsync(
        OnboardingStartInput input, string? byName, CancellationToken ct = default)
    {
        var name = Clean(input.Name);
        if (name is null) return (L["Fill in a name."], null);
        if (input.Route == OnboardingRoute.SelfService && string.IsNullOrWhiteSpace(input.Email))
            return (L["Fill in the email address to send the invitation to."], null);
        var manager = await db.AccountManagers.AsNoTracking()
            .SingleOrDefaultAsync(m => m.Id == input.AccountManagerId && m.IsActive, ct);
        if (manager is null) return (L["Choose an advisor."], null);
        // Before any writing: creating the client and its contact is money for the customer — control
        // may not have to be cleaned up by the advisors afterwards.
        if (await creation.CheckLicenseAsync(ct) is { } opendeur) return (opendeur, null);
        // Lower-cased once here, and this same value goes to the new person and to the onboarding
        // contact, so the two always match.
        var email = Clean(input.Email)?.ToLowerInvariant();
        var language = Languages.Current;
        Guid customerId, personId;
        string? contactName;
        // Only the exact value "private" takes this path; any other Kind, empty included, creates
        // a company customer.
        if (input.Kind == "private")
        {
            // The same path as the person and the client separately: a role for the customer,
            // when after a few days the person has been turned into a client.
            var person = await persons.CreateAsync(PersonFromName(name, email, manager.Id), ct);
            var made = await persons.MakePrivateClientAsync(person.Id, manager.Id, ct);
            // If either the error is set or the customer is missing, nothing further is created
            // and the person made just above stays on record.
            if (made.Error is not null || made.Customer is null) return (made.Error ?? L["The client could not be added."], null);
            customerId = made.Customer.Id; personId = person.Id; contactName = person.DisplayName;
        }
        else
        {
            var now = clock.GetUtcNow();
            var customer = new Customer { Id = Guid.NewGuid(), CustomerKey = await creation.NewCustomerKeyAsync(ct),
                DisplayName = name, AccountManagerId = manager.Id, PreferredLanguage = language,
                CreatedAt = now, UpdatedAt = now };
            await creation.CreateAsync(customer, new Dictionary<string, string>
            {
                ["Name"] = name, ["Advisor"] = manager.DisplayName, ["Source"] = "onboarding",
            }, ct);
            customerId = customer.Id;

            // With no contact name given, the company name stands in as the person's name.
            contactName = Clean(input.ContactName) ?? name;
            var contact = await persons.CreateAsync(PersonFromName(contactName, email, manager.Id), ct);
            db.PersonCompanyRoles.Add(new PersonCompanyRole { Id = Guid.NewGuid(), PersonId = contact.Id,
                CustomerId = customerId, Role = CompanyRole.Contact, CreatedAt = now });
            // The role is only added to the context here and is written by the save that
            // StartForCustomerAsync performs.
            personId = contact.Id; contactName = contact.DisplayName;
        }

        // For a brand-new customer there is no open onboarding yet, so this always creates one.
        // The contact it derived from the earliest person is then overwritten with the person made
        // here and the entered e-mail.
        var onboarding = await StartForCustomerAsync(customerId, input.Route, byName, ct);
        onboarding.ContactPersonId = personId;
        onboarding.ContactName = contactName;
        // This can be null on a route other than SelfService, and it then replaces any profile e-mail
        // StartForCustomerAsync found.
        onboarding.ContactEmail = email;
        await db.SaveChangesAsync(ct);
        return (null, onboarding);
    }

    private static PersonInput PersonFromName(string fullName, string? email, Guid managerId)
    {
        var (first, infix, last) = PersonNames.Split(fullName);
        // A single-word name gives an empty last name, so the first name is used for it as well:
        // "Jansen" becomes first "Jansen" and last "Jansen".
        return new PersonInput(null, first, infix, last.Length == 0 ? first : last, null, null, null, email,
            null, null, null, null, null, "NL", managerId, null, null, null, Gender.Unknown);
    }

    /// <summary>The statutory customer investigation at this client — the same service on both MKB pages.</summary>
    public async Task<ComplianceRegime> RegimeAsync(CancellationToken ct = default)
        => (await wwftSettings.GetAsync(ct)).Regime(Today());

    /// <summary>
    /// The legal form for the onboarding: what control determined for the client, settled at
    /// customer level. Correctable — a mis-set form costs two onboarding steps.
    /// A private client can only be asked about as a private individual — when control sets the
    /// legal form and the contact answers differently, the form wins. Otherwise the sole proprietor
    /// documents and the never-skipped step stay out of reach.
    /// </summary>
    public static bool IsPrivate(CompanyProfile? profile, OnboardingAnswers answers)
        => profile?.LegalForm == LegalForm.PrivateIndividual || ((profile is null or { LegalForm: LegalForm.Unknown }) && answers.Kind == "private");

    public async Task<LegalForm?> FormAsync(ClientOnboarding o, CancellationToken ct = default)
    {
        var profile = await db.CompanyProfiles.AsNoTracking().SingleOrDefaultAsync(p => p.CustomerId == o.CustomerId, ct);
        // The legal form is taken in a fixed order: a form set on the profile first, then the
        // first pending proposal, then the form derived from the onboarding's own answers.
        if (profile is not null && profile.LegalForm != LegalForm.Unknown) return profile.LegalForm;
        var proposed = await db.PersonProposals.AsNoTracking()
            .Where(p => p.CustomerId == o.CustomerId && p.Field == "Company.LegalForm" && p.Status == ProposalStatus.Pending)
            .Select(p => p.NewValue).FirstOrDefaultAsync(ct);
        // A proposal value that is missing or that TryParse rejects falls through to the answers.
        if (Enum.TryParse<LegalForm>(proposed, out var form)) return form;
        return OnboardingRules.FormOf(OnboardingAnswers.Parse(o.AnswersJson));
    }

    /// <summary>
    /// Who owns how much decides the documents: from 10% and above someone is an ownership
    /// structure. The KVK extract does not hold that reliably — the advisor declares it, and when
    /// the answer has never been given, the onboarding's own answer decides.
    /// </summary>
    public async Task<bool> HasHoldingAsync(ClientOnboarding o, CancellationToken ct = default)
    {
        var parent = await db.Customers.AsNoTracking().Where(c => c.Id == o.CustomerId).Select(c => c.ParentCustomerId).SingleOrDefaultAsync(ct);
        // Holding a parent customer or being recorded as a shareholder counts as a holding,
        // whatever the proposals or answers say.
        if (parent is not null || await db.CompanyRelations.AnyAsync(r => r.CustomerId == o.CustomerId && r.Role == CompanyRole.Shareholder, ct)) return true;
        var asked = await db.PersonProposals.AsNoTracking()
            .Where(p => p.CustomerId == o.CustomerId && p.Field == "Company.HasHolding" && p.Status != ProposalStatus.Rejected)
            .OrderByDescending(p => p.ProposedAt).Select(p => p.NewValue).FirstOrDefaultAsync(ct);
        // The newest proposal that is not rejected decides, pending ones included. Only the exact
        // text "Yes" counts as yes. With no such proposal the answer must be true; a null
        // HasHolding counts as no.
        return asked is null ? OnboardingAnswers.Parse(o.AnswersJson).HasHolding == true : asked == "Yes";
    }

    /// <summary>
    /// The KvK is consulted once per onboarding — pressing the button again must not cost a
    /// dataservice retrieval. A successful fetch is logged; the older location stamp and audit
    /// text only count for data that has no log, and the audit text only when it says which
    /// source was used.
    /// </summary>
    public async Task<bool> KvkFetchedAsync(Guid customerId, CancellationToken ct = default)
    {
        // Only a fetch marked Success counts; failed fetches do not stop a retry.
        var attempted = await db.KvkDataserviceFetches.AsNoTracking()
            .AnyAsync(f => f.CustomerId == customerId && f.Success, ct);
        if (!attempted)
            attempted = await db.CompanyLocations.AsNoTracking()
                .AnyAsync(l => l.CustomerId == customerId && l.KvkFetchedAt != null, ct);
        if (!attempted)
            attempted = await db.AuditEvents.AsNoTracking()
                .AnyAsync(a => a.CustomerId == customerId && (a.EventType == "customer.kvk_applied"
                    || (a.EventType == "customer.created" && a.DetailsJson != null
                        && (a.DetailsJson.Contains("\"Source\":\"KVK (") || a.DetailsJson.Contains("\"Source\":\"KVK Dataservice")))), ct);
        return attempted;
    }

    public async Task<IReadOnlyList<OnboardingDocument>> DocumentsAsync(ClientOnboarding o, CancellationToken ct = default)
    {
        var holding = await HasHoldingAsync(o, ct);
        var form = await FormAsync(o, ct);
        var registered = await KvkFetchedAsync(o.CustomerId, ct);
        // Already sent in: the scans are being listed only when holding is asked for.
        var known = holding ? await AcceptedHoldingItemsAsync(o.CustomerId, ct) : null;
        return OnboardingRules.Documents(form, holding, registered, known);
    }

    /// <returns>
    /// Who is to identify themselves, with their state and whether it is the logged-in person —
    /// that one first. The existing service computes it; here it reads.
    /// </returns>
    public async Task<List<IdentityPerson>> IdentityPeopleAsync(Guid customerId, Guid? selfId, CancellationToken ct = default)
    {
        var summary = await stakeholders.SummaryAsync(customerId, ct);
        var rows = summary.Rows
            .Select(r => new IdentityPerson(r.Person.Id, r.Person.DisplayName, r.State, r.Person.Id == selfId))
            .ToList();
        // Nobody listed yet: the logged-in person is at least the one to identify.
        if (rows.Count == 0 && selfId is { } id
            && await db.Persons.AsNoTracking().SingleOrDefaultAsync(p => p.Id == id, ct) is { } self)
        {
            // This indexes the result directly, so it expects StatesAsync to return an entry for
            // every id it was given.
            var states = await stakeholders.StatesAsync([self.Id], ct);
            rows.Add(new IdentityPerson(self.Id, self.DisplayName, states[self.Id], true));
        }
        // The logged-in person comes first; everyone else follows by name in the current culture,
        // ignoring case.
        return rows.OrderBy(r => r.IsYou ? 0 : 1)
            .ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// What the onboarding still needs, item by item: the legal form, the board and shareholders the
    /// form requires, and each document ("doc:" + its key). With <paramref name="requestsDue"/> a
    /// document counts only once its request has gone out, so the client sees what is asked of them.
    /// </summary>
    public async Task<List<OnboardingItem>> ChecklistAsync(ClientOnboarding o, CancellationToken ct = default, bool requestsDue = false)
    {
        var items = new List<OnboardingItem>();
        var form = await FormAsync(o, ct);
        var structureKnown = await KnownStructureAsync(o.CustomerId, ct);
        items.Add(new OnboardingItem("legal-form", "Company", "Legal form",
            OnboardingRules.LegalFormStepKnown(form, structureKnown.HasHolding is not null) ? ChecklistState.Known : ChecklistState.Missing));
        if (form is { } f)
            items.AddRange((await BoardNeedsAsync(o, f, ct))
                .Select(n => new OnboardingItem("structure:" + n.Code, "Structure", n.Text, n.State)));
        foreach (var d in await DocumentStatesAsync(o, ct))
            if (!requestsDue || d.Request is not null)
                items.Add(new OnboardingItem("doc:" + d.Document.Key, d.Document.Section, d.Document.Title, d.State));
        return items;
    }

    /// <summary>
    /// Each document the onboarding asks for, with its request in the onboarding's batch: known once
    /// accepted (or not applicable), waiting once a file is in, missing otherwise. Identity documents
    /// carry who is to identify themselves, and whether the signed-in person already did.
    /// </summary>
    public async Task<List<OnboardingDocumentState>> DocumentStatesAsync(ClientOnboarding o, CancellationToken ct = default, Guid? selfId = null)
    {
        var documents = await DocumentsAsync(o, ct);
        var requests = o.DocumentBatchId is { } batchId
            ? await db.DocumentRequests.AsNoTracking().Where(r => r.BatchId == batchId && r.Status != DocumentRequestStatus.Cancelled).ToListAsync(ct)
            : [];
        var people = documents.Any(d => OnboardingRules.IsIdentityItem(d.Key)) ? await IdentityPeopleAsync(o.CustomerId, selfId, ct) : null;
        return documents.Select(d =>
        {
            var request = requests.FirstOrDefault(r => r.ItemKey == d.Key);
            var state = request?.Status switch
            {
                DocumentRequestStatus.Accepted or DocumentRequestStatus.NotApplicable => ChecklistState.Known,
                DocumentRequestStatus.Received => ChecklistState.Waiting,
                _ => ChecklistState.Missing,
            };
            var identity = OnboardingRules.IsIdentityItem(d.Key) ? people : null;
            return new OnboardingDocumentState(d, request, state, request?.ReceivedUploadId is not null, identity,
                identity?.Any(p => p.IsYou && p.Done) == true);
        }).ToList();
    }
}
