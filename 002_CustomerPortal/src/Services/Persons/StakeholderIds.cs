/*
 * Tracks which people of a company file must identify themselves and how far each of them has got,
 * and sends them the invitation or upload request. SummaryAsync joins current roles and UBOs with
 * StatesAsync, the active logins, the portal status and the stakeholder invites into one row per
 * person. InviteAsync and RemindAsync use those rows to choose between an upload request for
 * people who already have an account and a new portal invitation for the rest. Both queue mail in
 * the outbox, record a StakeholderInvite and an audit entry, and save per person. The
 * AllDoneNotifiedAt flag on the invites makes sure the account manager gets the all-received
 * message once per round of invitations.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.Onboarding;
using CustomerPortal.Services.Wwft;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using System.Security.Claims;

namespace CustomerPortal.Services.Persons;

/// <summary>De personen die bij een bedrijfsdossier horen, met per persoon de stand van zijn identificatie, plus de
/// <see cref="InviteAsync">uitnodiging</see> van belanghebbenden om alleen hun eigen identiteitsbewijs te uploaden.
/// Een belanghebbende zonder ander lidmaatschap uploadt naar het <see cref="UploadTargetAsync">eigen-dossier-bedrijf</see>.</summary>
public class StakeholderIds(AppDbContext db, AuditLog audit, PersonAccounts accounts, InvitationService invitations,
    DocumentRequestService requests, WwftService wwft, Notifier notifier, BrandingCache branding, LanguageSettings languages,
    IDataProtectionProvider protection, IOptions<PortalOptions> options, TimeProvider clock, IStringLocalizer<SharedResource> L,
    CurrentCustomer current, IdinIdentification idin,
    // Beperkt-modus: een uitnodiging aan een belanghebbende is een nieuwe inlogaccount.
    Licensing.RestrictedMode restricted) {

    /// <summary>De sleutel van het identiteitsitem in de aanvraag van een belanghebbende.</summary>
    public const string IdItemKey = "identity.stakeholder";

    /// <summary>Hoeveel keer de dagelijkse job een belanghebbende zonder identificatie opnieuw herinnert.</summary>
    public const int MaxReminders = 2;

    /// <summary>
    /// Audit event names: InviteAsync writes the first two, RemindAsync the reminder event and
    /// NotifyWhenAllInAsync the all-received event.
    /// </summary>
    public const string InvitedEvent = "stakeholder.invited";
    public const string UploadAskedEvent = "stakeholder.upload_asked";
    public const string ReminderEvent = "stakeholder.reminder_queued";
    public const string AllReceivedEvent = "stakeholder.all_received";

    /// <summary>Het eigen-identiteitsscherm van een belanghebbende die al een portaalaccount heeft.</summary>
    public const string MyIdPath = "/Portal/MyId";

    /// <summary>Wat in het verzoek van een belanghebbende staat.</summary>
    public const string RequestTitle = "Kopie geldig identiteitsbewijs";
    /// <summary>
    /// Description of the single identity item that EnsureRequestAsync puts in a new request.
    /// </summary>
    public const string RequestDescription = "Paspoort of ID-kaart, voor- en achterkant. Het burgerservicenummer maken wij automatisch zwart; zelf afschermen hoeft niet.";
    public const string RequestSection = "Identiteit";

    /// <summary>De bedrijfsrollen die iemand tot belanghebbende maken.</summary>
    public static readonly CompanyRole[] StakeholderRoles =
    [
        CompanyRole.Owner, CompanyRole.Partner, CompanyRole.LimitedPartner, CompanyRole.Shareholder,
        CompanyRole.Director, CompanyRole.Self,
    ];

    /// <summary>
    /// The primary-constructor parameters are copied into readonly fields so that every method uses
    /// the same captured services.
    /// </summary>
    private readonly AppDbContext db = db;
    private readonly AuditLog audit = audit;
    private readonly PersonAccounts accounts = accounts;
    private readonly InvitationService invitations = invitations;
    private readonly DocumentRequestService requests = requests;
    private readonly WwftService wwft = wwft;
    private readonly Notifier notifier = notifier;
    private readonly BrandingCache branding = branding;
    private readonly LanguageSettings languages = languages;
    private readonly IDataProtectionProvider protection = protection;
    private readonly IOptions<PortalOptions> options = options;
    private readonly TimeProvider clock = clock;
    private readonly IStringLocalizer<SharedResource> L = L;
    private readonly CurrentCustomer current = current;
    private readonly IdinIdentification idin = idin;
    private readonly Licensing.RestrictedMode restricted = restricted;

    /// <summary>
    /// Takes today's date from WwftService, so role end dates and document expiry dates are
    /// compared against the same date as the Wwft checks.
    /// </summary>
    private DateOnly Today() => WwftService.Today(clock);

    /// <summary>De identificatiestaat van een bedrijf: alle mensen die bij het bedrijf horen, met hun rollen, of zij
    /// UBO zijn, de stand van hun identificatie en van hun portaalaccount.</summary>
    public async Task<StakeholderSummary> SummaryAsync(Guid customerId, CancellationToken ct = default)
    {
        // Today is read once, so the role query and the per-row Ownership.IsCurrent filter use the
        // same date even if the call crosses midnight.
        var today = Today();
        var ubos = await wwft.UbosAsync(customerId, ct);
        // The people whose ID is asked: a current stakeholder role at the company, or a UBO.
        var ids = (await db.PersonCompanyRoles.AsNoTracking()
                .Where(o => o.CustomerId == customerId && StakeholderRoles.Contains(o.Role) && (o.EndDate == null || o.EndDate >= today))
                .Select(o => o.PersonId).ToListAsync(ct))
            .Concat(ubos.Select(u => u.PersonId)).Distinct().ToList();

        // Loads every role of the selected people at this company, including ended ones; the
        // per-row filter below keeps only the current ones.
        var roles = await db.PersonCompanyRoles.AsNoTracking()
            .Where(o => o.CustomerId == customerId && ids.Contains(o.PersonId))
            .Select(o => new { o.PersonId, o.Role, o.EndDate })
            .ToListAsync(ct);

        // StatesAsync returns an entry for every id, so the indexer states[p.Id] further down
        // finds each person who is loaded from Persons.
        var states = await StatesAsync(ids, ct);
        var logins = await LoginsAsync(ids, ct);

        var invites = await db.StakeholderInvites.AsNoTracking().Where(i => i.CustomerId == customerId).ToListAsync(ct);

        // Only ids that still exist in Persons become rows, sorted by last name and then first
        // name.
        var rows = await db.Persons.AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .OrderBy(p => p.LastName).ThenBy(p => p.FirstName)
            .ToListAsync(ct);
        // The portal status is looked up per loaded person; the row builder reads portal[p.Id]
        // directly.
        var portal = await accounts.StatusesAsync(customerId, rows, ct);

        return new StakeholderSummary(customerId, rows.Select(p =>
        {
            // A person can hold the same role in several periods, so roles are deduplicated and
            // sorted before they go into the row.
            var ownerships = roles.Where(r => r.PersonId == p.Id && Ownership.IsCurrent(r.EndDate, today)).ToList();
            // A person can be both a real and a pseudo UBO through different UBO entries; each
            // flag is set independently. The invite is the first one found for the person at this
            // company.
            return new StakeholderRow(
                p,
                [.. ownerships.Select(r => r.Role).Distinct().Order()],
                IsUbo: ubos.Any(u => u.PersonId == p.Id && !u.IsPseudo),
                IsPseudoUbo: ubos.Any(u => u.PersonId == p.Id && u.IsPseudo),
                states[p.Id],
                portal[p.Id],
                HasLogin: logins.ContainsKey(p.Id),
                invites.FirstOrDefault(i => i.PersonId == p.Id));
        }).ToList());
    }

    /// <summary>Per persoon de stand van zijn identificatie: klaar, te beoordelen, met account, uitgenodigd of nog
    /// niet uitgenodigd.</summary>
    public async Task<Dictionary<Guid, StakeholderState>> StatesAsync(IReadOnlyCollection<Guid> personIds, CancellationToken ct = default)
    {
        // The date, the de-duplicated id list and the current time are each taken once, so all
        // queries below agree on the same moment and ids.
        var today = Today();
        var ids = personIds.Distinct().ToList();
        var now = clock.GetUtcNow();

        // Dismissed documents are excluded entirely. A document only proposed for someone counts
        // only while it is still Proposed.
        var docs = await db.WwftIdDocuments.AsNoTracking()
            .Where(d => d.Status != WwftIdDocumentStatus.Dismissed
                && ((d.PersonId != null && ids.Contains(d.PersonId.Value))
                    || (d.Status == WwftIdDocumentStatus.Proposed && d.ProposedPersonId != null && ids.Contains(d.ProposedPersonId.Value))))
            .Select(d => new { d.PersonId, d.ProposedPersonId, d.Status, d.ExpiryDate })
            .ToListAsync(ct);
        // Een verlopen document telt niet mee.
        docs = [.. docs.Where(d => d.ExpiryDate is not { } expiry || expiry >= today)];

        // Only requests for the stakeholder identity item count here; a Received request raises
        // the state to IdReceived, an Accepted one to Approved.
        var accepted = await db.DocumentRequests.AsNoTracking()
            .Where(r => r.PersonId != null && ids.Contains(r.PersonId.Value)
                && r.ItemKey == IdItemKey
                && (r.Status == DocumentRequestStatus.Received || r.Status == DocumentRequestStatus.Accepted))
            .Select(r => new { PersonId = r.PersonId!.Value, r.Status })
            .ToListAsync(ct);

        // Any active customer account linked to the person counts here, with or without a company
        // membership, unlike LoginsAsync.
        var withAccount = await db.Users.AsNoTracking()
            .Where(u => u.PersonId != null && ids.Contains(u.PersonId.Value) && u.UserType == UserType.Customer && u.IsActive)
            .Select(u => new { PersonId = u.PersonId!.Value, u.LastSignInAt })
            .ToListAsync(ct);

        // Uitgenodigd is wie een open portaaluitnodiging heeft of als belanghebbende is uitgenodigd.
        var invited = await db.Invitations.AsNoTracking()
            .Where(i => i.PersonId != null && ids.Contains(i.PersonId.Value)
                && i.Kind == InvitationKind.Customer
                && i.RedeemedAt == null && i.RevokedAt == null && i.ExpiresAt > now)
            .Select(i => i.PersonId!.Value)
            .Concat(db.StakeholderInvites.AsNoTracking()
                .Where(i => ids.Contains(i.PersonId))
                .Select(i => i.PersonId))
            .Distinct()
            .ToListAsync(ct);

        // The local variable shadows the idin field, which is why the field is reached through
        // this.idin.
        var idin = await this.idin.LatestAsync(ids, ct);

        // The checks run from strongest to weakest and the first match wins. For example, a person
        // with a Proposed document who has also signed in gets IdReceived, not SignedIn.
        return ids.ToDictionary(id => id, id =>
        {
            // A Confirmed document of the person's own, or an Accepted identity request, is enough
            // on its own for Approved.
            if (docs.Any(d => d.PersonId == id && d.Status == WwftIdDocumentStatus.Confirmed)
                || accepted.Any(a => a.PersonId == id && a.Status == DocumentRequestStatus.Accepted))
                return StakeholderState.Approved;
            // An iDIN result only approves when its Counts flag is true; a result with Counts
            // false falls through to the document checks.
            if (idin.GetValueOrDefault(id) is { Counts: true }) return StakeholderState.Approved;
            // Any remaining unexpired, non-dismissed document, including one only proposed for
            // this person, or a Received request, means there is something to review.
            if (docs.Any(d => d.PersonId == id || d.ProposedPersonId == id) || accepted.Any(a => a.PersonId == id))
                return StakeholderState.IdReceived;
            if (withAccount.Any(u => u.PersonId == id && u.LastSignInAt != null)) return StakeholderState.SignedIn;
            // An active account without any sign-in, an open portal invitation or a
            // StakeholderInvite row all give Invited; people with none of these are NotInvited.
            return withAccount.Any(u => u.PersonId == id) || invited.Contains(id) ? StakeholderState.Invited : StakeholderState.NotInvited;
        });
    }

    /// <summary>Per persoon zijn oudste actieve portaalaccount dat lid is van een actief bedrijf.</summary>
    private async Task<Dictionary<Guid, Login>> LoginsAsync(IReadOnlyCollection<Guid> personIds, CancellationToken ct)
    {
        // Only active customer accounts with an email address that are member of at least one
        // active company count as a login.
        var accounts = await db.Users.AsNoTracking()
            .Where(u => u.PersonId != null && personIds.Contains(u.PersonId.Value)
                && u.UserType == UserType.Customer && u.IsActive && u.Email != null
                && db.CustomerMemberships.Any(m => m.UserId == u.Id && m.Customer.Status == CustomerStatus.Active))
            .Select(u => new { PersonId = u.PersonId!.Value, u.Id, Email = u.Email!, u.Language, u.CreatedAt })
            .ToListAsync(ct);

        // When a person has several such accounts, the one with the earliest CreatedAt is used:
        // with accounts from March and June, mail goes to the March account's address.
        return accounts.GroupBy(u => u.PersonId)
            .ToDictionary(g => g.Key, g =>
            {
                var account = g.OrderBy(u => u.CreatedAt).First();
                return new Login(account.Id, account.Email, account.Language);
            });
    }

    /// <summary>
    /// The account data that the upload mail needs: user id for the membership, the address to mail
    /// and the stored language.
    /// </summary>
    private sealed record Login(Guid UserId, string Email, string? Language);


    /// <summary>De namen van de actieve bedrijven waar deze persoon bij hoort, A-Z, voor de uitleg "u werkt voor X" in
    /// Mijn identiteit.</summary>
    public async Task<List<string>> CompaniesOfAsync(Guid personId, CancellationToken ct = default)
    {
        // Every company where the person has any role row counts, whatever its end date; only the
        // company status is filtered below.
        var companyIds = await db.PersonCompanyRoles.AsNoTracking()
            .Where(o => o.PersonId == personId)
            .Select(o => o.CustomerId)
            .Distinct()
            .ToListAsync(ct);

        return await db.Customers.AsNoTracking()
            .Where(c => companyIds.Contains(c.Id) && c.Status == CustomerStatus.Active)
            .OrderBy(c => c.DisplayName)
            .Select(c => c.DisplayName)
            .ToListAsync(ct);
    }

    /// <summary>Nodigt geselecteerde belanghebbenden uit, alleen voor hun identiteitsbewijs. Wie al een portaalaccount
    /// heeft, krijgt het lidmaatschap erbij en een uploadvraag; de anderen krijgen een portaaluitnodiging, een open
    /// aanvraag en een uitnodigingsmail met het bedrijf en hun rollen.</summary>
    public async Task<StakeholderInviteResult> InviteAsync(Guid customerId,
        IReadOnlyDictionary<Guid, string> chosen, Guid byUserId, string byName, string baseUrl, CancellationToken ct = default)
    {
        baseUrl = baseUrl.TrimEnd('/');

        var customer = await db.Customers.AsNoTracking().Include(c => c.AccountManager)
            .SingleOrDefaultAsync(c => c.Id == customerId, ct);
        // A missing or inactive company stops the whole call with zero counts and a single
        // message; no person is processed.
        if (customer is null || customer.Status != CustomerStatus.Active)
            return new StakeholderInviteResult(0, 0, [L["This customer is not active. Reactivate it before sending invitations."]]);

        // Beperkt-modus: geen nieuwe uitnodigingen.
        var restriction = await restricted.CheckAsync(Licensing.RestrictedAction.Invitation, ct);
        // In restricted mode the restriction message is returned as the only error and nobody is
        // invited or asked.
        if (restriction is not null) return new StakeholderInviteResult(0, 0, [restriction]);

        // The summary and the logins are loaded once before the loop, so every chosen person is
        // checked against the state at the start of the call.
        var rows = (await SummaryAsync(customerId, ct)).Rows;
        var logins = await LoginsAsync([.. chosen.Keys], ct);

        var errors = new List<string>();
        int invited = 0, asked = 0;
        // Each chosen person ends in exactly one outcome: an error message, an upload request
        // (asked) or a new invitation (invited). The email from the dictionary is only used for a
        // new invitation.
        foreach (var (personId, email) in chosen)
        {
            // Only people who appear in this company's summary can be invited; any other id gives
            // an error instead of an invitation.
            var row = rows.FirstOrDefault(r => r.Person.Id == personId);
            if (row is null)
            {
                errors.Add(L["This person is not a stakeholder of this company."]);
                continue;
            }

            var name = row.Person.DisplayName;
            if (row.Done)
            {
                errors.Add(L["{0} has already sent their ID document.", name]);
                continue;
            }

            // An existing login takes priority over the portal state check below, so a person with
            // an account always gets an upload request rather than an error.
            if (logins.TryGetValue(personId, out var login))
            {
                // Heeft al een portaalaccount: geen nieuwe uitnodiging, maar het lidmaatschap erbij en een uploadvraag.
                var language = Languages.Normalize(login.Language) ?? PersonAccounts.LanguageFor(row.Person, customer);
                // The membership is added without company access, so the person gets this
                // company's own-file link without seeing the company's data.
                await MembershipStore.EnsureAsync(db, audit, login.UserId, customerId, companyAccess: false, byName, clock.GetUtcNow(), ct);

                await QueueUploadMailAsync(login.Email, name, language, customer, baseUrl + MyIdPath, reminder: false, ct);
                // Passing null for invitation and request keeps whatever ids an earlier invitation
                // stored on the StakeholderInvite.
                await UpsertAsync(customerId, personId, null, null, byUserId, byName, baseUrl, ct);
                audit.Add(UploadAskedEvent, customerId, "Person", personId.ToString(), new
                {
                    Name = name,
                    login.Email,
                }, byUserId, byName);
                // Saving per person keeps earlier successes in the database when a later person
                // fails.
                await db.SaveChangesAsync(ct);
                asked++;
                continue;
            }

            // Without a login, a portal state of Invited means an open invitation already exists,
            // so no second one is created.
            if (row.Portal.State == PortalState.Invited)
            {
                errors.Add(L["{0} already has an account or an open invitation.", name]);
                continue;
            }

            // sendEmail is false because this class queues its own stakeholder mail below; the
            // link builder turns the token into the invite URL on the trimmed base URL.
            var result = await accounts.InviteAsync(customerId, personId, email, language: null, sendEmail: false,
                byUserId, token => baseUrl + "/Invite/" + token, ct, stakeholderOnly: true);
            // All three values are needed for the mail and the record; if any is missing the
            // person is skipped with the name and the returned error.
            if (result.Error is not null || result.Invitation is null || result.Link is null)
            {
                errors.Add(name + ": " + result.Error);
                continue;
            }

            // De lopende identiteitsaanvraag, of een nieuwe.
            var request = await EnsureRequestAsync(customer, personId, baseUrl, byUserId, byName, ct);

            // The role text depends on the company's legal form, which FormAsync loads for each
            // invited person.
            await QueueInvitationMailAsync(result.Invitation, customer, RolesText(row, await FormAsync(customerId, ct)), result.Link, reminder: false, ct);
            await UpsertAsync(customerId, personId, result.Invitation.Id, request.Id, byUserId, byName, baseUrl, ct);
            audit.Add(InvitedEvent, customerId, "Person", personId.ToString(), new
            {
                Name = name,
                result.Invitation.Email,
                InvitationId = result.Invitation.Id,
                RequestId = request.Id,
            }, byUserId, byName);
            await db.SaveChangesAsync(ct);
            invited++;
        }

        // The result carries both counts and all collected messages, so a caller can report
        // partial success.
        return new StakeholderInviteResult(invited, asked, errors);
    }

    /// <summary>
    /// Keeps one StakeholderInvite per company and person: it creates the row when missing and
    /// otherwise updates the existing one.
    /// </summary>
    private async Task UpsertAsync(Guid customerId, Guid personId, Guid? invitationId, Guid? requestId,
        Guid byUserId, string byName, string baseUrl, CancellationToken ct)
    {
        var invite = await db.StakeholderInvites.FirstOrDefaultAsync(i => i.CustomerId == customerId && i.PersonId == personId, ct);
        if (invite is null)
        {
            invite = new StakeholderInvite { Id = Guid.NewGuid(), CustomerId = customerId, PersonId = personId };
            db.StakeholderInvites.Add(invite);
        }

        // A null argument keeps the stored id, so an upload request after an earlier invitation
        // does not erase that invitation's id.
        invite.InvitationId = invitationId ?? invite.InvitationId;
        invite.RequestId = requestId ?? invite.RequestId;
        invite.InvitedAt = clock.GetUtcNow();
        invite.InvitedByUserId = byUserId;
        invite.InvitedByName = byName;
        // A base URL longer than 500 characters is stored as null; RemindAsync then falls back to
        // PublicBaseUrl from PortalOptions.
        invite.BaseUrl = baseUrl.Length > 500 ? null : baseUrl;
        // Each new invitation restarts the reminder cycle, so the person can again get up to
        // MaxReminders reminders.
        invite.ReminderCount = 0;
        invite.LastReminderAt = null;

        // Een (opnieuw) uitgenodigde belanghebbende reset de alles-ontvangen-vlag van het bedrijf: is iedereen later
        // alsnog klaar, dan gaat de alles-ontvangen-melding opnieuw.
        foreach (var other in await db.StakeholderInvites.Where(i => i.CustomerId == customerId && i.AllDoneNotifiedAt != null).ToListAsync(ct))
            other.AllDoneNotifiedAt = null;
        // A newly added invite is not returned by the database query above before it is saved, so
        // its flag is cleared here as well.
        invite.AllDoneNotifiedAt = null;
    }

    /// <summary>
    /// The cast to a nullable type makes a missing company profile yield null, which becomes the
    /// default LegalForm instead of an exception.
    /// </summary>
    private async Task<LegalForm> FormAsync(Guid customerId, CancellationToken ct) =>
        await db.CompanyProfiles.AsNoTracking().Where(p => p.CustomerId == customerId)
            .Select(p => (LegalForm?)p.LegalForm).SingleOrDefaultAsync(ct) ?? default;

    /// <summary>
    /// Builds the role phrase for the invitation mail, such as a comma-separated list of lowercased
    /// role names in the legal form's wording.
    /// </summary>
    private string RolesText(StakeholderRow row, LegalForm form)
    {
        // Names are lowercased and deduplicated after translation, because two roles can have the
        // same name in a given legal form; the list is then sorted without regard to case in the
        // localizer's culture.
        var roles = row.Roles
            .Select(r => L[LegalFormRoles.Name(r, form)].Value.ToLower(LocalizerCulture.FormatCulture(L))).Distinct()
            .Order(StringComparer.Create(LocalizerCulture.FormatCulture(L), ignoreCase: true)).ToList();
        // The UBO label is only used when the person has no current role; a pseudo UBO without
        // roles gives an empty string.
        if (row.IsUbo && roles.Count == 0) roles.Add(L["ultimate beneficial owner (UBO)"]);
        return string.Join(", ", roles);
    }

    /// <summary>De lopende identiteitsaanvraag (open of ontvangen) van een belanghebbende bij dit bedrijf, of een
    /// nieuwe aanvraag met het identiteitsitem als er geen is.</summary>
    public async Task<DocumentRequest> EnsureRequestAsync(Customer customer, Guid personId, string baseUrl, Guid? byUserId, string byName,
        CancellationToken ct = default)
    {
        // Only Open or Received requests for the identity item count as running; when there are
        // several, the most recently created one is reused.
        var existing = await db.DocumentRequests
            .Where(r => r.CustomerId == customer.Id && r.PersonId == personId && r.ItemKey == IdItemKey
                && (r.Status == DocumentRequestStatus.Open || r.Status == DocumentRequestStatus.Received))
            .OrderByDescending(r => r.CreatedAt)
            .FirstOrDefaultAsync(ct);
        if (existing is not null) return existing;

        // A new request holds a single identity item, and its origin carries the person id; the
        // first created request is returned.
        return (await requests.CreateRequestAsync(customer,
            [new DocumentRequestItem(RequestTitle, RequestDescription, RequestSection, IdItemKey)],
            null, false, baseUrl, byUserId, byName,
            new DocumentRequestOrigin(RequestTitle, null, null, null, null, personId), ct)).Requests[0];
    }

    /// <summary>De eigen belanghebbendenlogin: het account, de persoon en het eigen-dossier-bedrijf, of <c>null</c>
    /// als het account geen levende persoon of geen eigen-dossier-bedrijf heeft.</summary>
    public async Task<OwnLogin?> OwnAsync(ClaimsPrincipal user, CancellationToken ct = default)
    {
        // Without a claim that parses as a Guid, the user has no own login and null is returned
        // before any database call.
        if (!Guid.TryParse(user.FindFirstValue(ClaimTypes.NameIdentifier), out var userId)) return null;

        var account = await db.Users.AsNoTracking().Include(u => u.Person)
            .SingleOrDefaultAsync(u => u.Id == userId && u.IsActive
                && u.UserType == UserType.Customer && u.PersonId != null, ct);
        // The account must be an active customer account linked to a person, and that person must
        // have no date of death.
        if (account?.Person is not { DateOfDeath: null } person) return null;

        // The own-file company comes from CurrentCustomer; without it there is no own login.
        Customer? sole = await current.OwnFileCompanyAsync(ct);
        if (sole is null) return null;
        // A missing email becomes an empty string, so the record always has a non-null address.
        return new(account.Id, account.Email ?? "", account.Language, await current.IsPrivateOnlyAsync(ct), person, sole);
    }

    /// <summary>Of de huidige gebruiker alleen belanghebbende is: ingelogd met de rol Customer en zonder eigen
    /// bedrijfslidmaatschap. Gecachet per aanvraag in <c>Items</c>.</summary>
    public static async Task<bool> IsStakeholderOnlyAsync(Microsoft.AspNetCore.Http.HttpContext http)
    {
        // The answer is cached in HttpContext.Items, so later calls in the same request do not
        // query the database again.
        if (http.Items.TryGetValue("stakeholder-only", out var cached) && cached is bool known) return known;

        // The private-only check is only run for authenticated users in the Customer role; anyone
        // else is false straight away.
        var only = (http.User.Identity?.IsAuthenticated ?? false) && http.User.IsInRole("Customer")
            && await http.RequestServices.GetRequiredService<CurrentCustomer>().IsPrivateOnlyAsync(http.RequestAborted);
        http.Items["stakeholder-only"] = only;
        return only;
    }

    /// <summary>Het uploaddoel voor een <see cref="IsStakeholderOnlyAsync">belanghebbende</see>: het eigen-dossier-bedrijf
    /// en zijn persoon, of <c>null</c> als een van beide ontbreekt.</summary>
    public static async Task<(Customer Customer, Guid PersonId)?> UploadTargetAsync(Microsoft.AspNetCore.Http.HttpContext http)
    {
        // Only stakeholder-only users with a parseable user id get an upload target; everyone else
        // gets null.
        if (!await IsStakeholderOnlyAsync(http) || !Guid.TryParse(http.User.FindFirstValue(ClaimTypes.NameIdentifier), out var userId))
            return null;

        // This static method resolves its services from the request's service provider because it
        // has no instance fields.
        var personId = await http.RequestServices.GetRequiredService<AppDbContext>().Users.AsNoTracking()
            .Where(u => u.Id == userId && u.IsActive && u.PersonId != null).Select(u => u.PersonId).SingleOrDefaultAsync(http.RequestAborted);

        var customer = await http.RequestServices.GetRequiredService<CurrentCustomer>().OwnFileCompanyAsync(http.RequestAborted);
        // Both the company and the person id must be found; if either is missing there is no
        // target.
        return customer is not null && personId is not null ? (customer, personId.Value) : null;
    }

    /// <summary>Of dit verzoek een lopende identiteitsaanvraag aan de persoon zelf is, bij dit bedrijf.</summary>
    public Task<bool> IsOwnRequestAsync(Guid customerId, Guid personId, Guid requestId, CancellationToken ct = default) =>
        db.DocumentRequests.AnyAsync(r => r.Id == requestId && r.CustomerId == customerId && r.PersonId == personId
            && r.ItemKey == IdItemKey
            && (r.Status == DocumentRequestStatus.Open || r.Status == DocumentRequestStatus.Received), ct);

    /// <summary>Meldt de accountmanager eenmalig dat iedere belanghebbende van dit bedrijf zijn identiteitsbewijs heeft
    /// gestuurd. De <see cref="StakeholderInvite.AllDoneNotifiedAt"/>-vlag voorkomt een tweede melding; een nieuwe
    /// uitnodiging reset de vlag in <see cref="UpsertAsync"/>. Geeft <c>true</c> als de melding is verstuurd.</summary>
    public async Task<bool> NotifyWhenAllInAsync(Guid customerId, CancellationToken ct = default)
    {
        // The invites are loaded tracked because their flags are updated and saved further down.
        var invites = await db.StakeholderInvites.Where(i => i.CustomerId == customerId).ToListAsync(ct);
        // With no invites, or all already flagged, there is nothing to report and the summary is
        // never built.
        if (invites.Count == 0 || invites.All(i => i.AllDoneNotifiedAt != null)) return false;

        // The full summary decides whether everyone is done, so people without an invite count as
        // well.
        var summary = await SummaryAsync(customerId, ct);
        if (!summary.AllDone) return false;

        // SingleAsync is used here, so the company must exist; the account manager is included for
        // the notification.
        var customer = await db.Customers.AsNoTracking().Include(c => c.AccountManager).SingleAsync(c => c.Id == customerId, ct);
        await notifier.QueueAsync(customer, customer.AccountManagerId, "every stakeholder has sent their ID document",
            summary.Rows.Select(r => r.Person.DisplayName), ct);

        // Every invite of the company gets the same timestamp, so the flag check above returns
        // false for this company until UpsertAsync clears it again.
        var now = clock.GetUtcNow();
        foreach (var invite in invites) invite.AllDoneNotifiedAt = now;
        // The audit entry records the total from the summary with the system as actor, as no user
        // triggers this check.
        audit.Add(AllReceivedEvent, customerId, "Customer", customerId.ToString(), new { Total = summary.Total }, null, "system");
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>Na een upload van een persoon: kijkt bij elk bedrijf waar hij als belanghebbende is uitgenodigd en dat
    /// nog geen alles-ontvangen-melding had, of nu iedereen klaar is.</summary>
    public async Task NotifyForPersonAsync(Guid personId, CancellationToken ct = default)
    {
        // Only companies where the person's invite has not been flagged yet are checked; a company
        // that already got the message is skipped.
        var customerIds = await db.StakeholderInvites.AsNoTracking()
            .Where(i => i.PersonId == personId && i.AllDoneNotifiedAt == null)
            .Select(i => i.CustomerId)
            .Distinct()
            .ToListAsync(ct);
        foreach (var customerId in customerIds) await NotifyWhenAllInAsync(customerId, ct);
    }

    /// <summary>De herinnering: belanghebbenden die een instelbaar aantal dagen na de uitnodiging of de vorige
    /// herinnering nog geen identiteitsbewijs hebben gestuurd en minder dan <see cref="MaxReminders"/> keer zijn
    /// herinnerd. Wie al een portaalaccount heeft, krijgt opnieuw de uploadvraag; de anderen krijgen een nieuwe
    /// uitnodiging in plaats van de oude (niet in beperkt-modus). Daarna volgt de alles-ontvangen-controle. Geeft het
    /// aantal verstuurde herinneringen.</summary>
    public async Task<int> RemindAsync(CancellationToken ct = default)
    {
        var now = clock.GetUtcNow();
        // The wait is taken from the onboarding reminder setting in days, and the same number is
        // used for the first and the second reminder.
        var dagenVastTe = await Onboarding.OnboardingService.ReminderDaysAsync(db, ct);
        var wait = TimeSpan.FromDays(dagenVastTe);

        // The count filter runs in the database, the time filter in memory. Example: with a wait
        // of 3 days, an invite from 4 days ago without reminders is due, and one last reminded 2
        // days ago is not.
        var invites = (await db.StakeholderInvites.Where(i => i.ReminderCount < MaxReminders).ToListAsync(ct))
            .Where(i => now - (i.LastReminderAt ?? i.InvitedAt) >= wait).ToList();

        // States are loaded once for every due invite, so the indexer in the loop below always
        // finds the person.
        var states = await StatesAsync([.. invites.Select(i => i.PersonId)], ct);
        var isRestricted = await restricted.IsRestrictedAsync(ct);
        int sent = 0;

        // The comparison relies on the enum order of StakeholderState: only states that sort below
        // IdReceived get a reminder, so anyone with a document to review or who is approved is skipped.
        foreach (var invite in invites.Where(i => states[i.PersonId] < StakeholderState.IdReceived))
        {
            // The company and the person are loaded again per invite, because either can have
            // changed since the invitation.
            var customer = await db.Customers.AsNoTracking().Include(c => c.AccountManager)
                .SingleOrDefaultAsync(c => c.Id == invite.CustomerId, ct);
            var person = await db.Persons.AsNoTracking()
                .SingleOrDefaultAsync(p => p.Id == invite.PersonId && p.DateOfDeath == null, ct);
            // The base URL stored on the invite is preferred; without it the configured
            // PublicBaseUrl is used, and with neither the invite is skipped.
            var baseUrl = (invite.BaseUrl ?? options.Value.PublicBaseUrl)?.TrimEnd('/');
            // Skipped invites keep their reminder count and are tried again on the next run.
            if (customer is null || customer.Status != CustomerStatus.Active || person is null || string.IsNullOrEmpty(baseUrl))
                continue;

            // The login is checked per person at reminder time, so someone who has created an
            // account since the invitation now gets the upload request.
            var logins = await LoginsAsync([person.Id], ct);
            if (logins.TryGetValue(person.Id, out var login))
            {
                await QueueUploadMailAsync(login.Email, person.DisplayName,
                    Languages.Normalize(login.Language) ?? PersonAccounts.LanguageFor(person, customer), customer,
                    baseUrl + MyIdPath, reminder: true, ct);
            }
            else
            {
                // Een nieuwe uitnodiging in plaats van de oude, zolang die nog niet is gebruikt.
                if (isRestricted || invite.InvitationId is not { } oldId) continue;
                var old = await db.Invitations.AsNoTracking().SingleOrDefaultAsync(i => i.Id == oldId, ct);
                // A redeemed invitation is not replaced; the invite is skipped without counting a
                // reminder.
                if (old is null || old.RedeemedAt != null) continue;

                // The old invitation is revoked before the new one is created, so only the new
                // link remains valid; the new one reuses the old email, name, creator and
                // language.
                await invitations.RevokeAsync(old.Id, ct);
                var created = await invitations.CreateAsync(InvitationKind.Customer, customer.Id, old.Email, old.DisplayName,
                    old.CreatedByUserId, null, old.Language, ct, person.Id, true, null);

                // The roles are rebuilt from a fresh summary; if the person is no longer a row,
                // the mail gets an empty role phrase.
                var row = (await SummaryAsync(customer.Id, ct)).Rows.FirstOrDefault(r => r.Person.Id == person.Id);
                var roles = row is null ? "" : RolesText(row, await FormAsync(customer.Id, ct));
                await QueueInvitationMailAsync(created.Invitation, customer, roles, baseUrl + "/Invite/" + created.Token, reminder: true, ct);
                // The invite now points to the new invitation, so the next reminder revokes this
                // one instead.
                invite.InvitationId = created.Invitation.Id;
            }

            // Reaching MaxReminders takes the invite out of the selection above for good, until
            // UpsertAsync resets the count.
            invite.ReminderCount++;
            invite.LastReminderAt = now;
            audit.Add(ReminderEvent, invite.CustomerId, "Person", invite.PersonId.ToString(),
                new { Name = person.DisplayName, invite.ReminderCount }, null, "system");
            // Saving per reminder keeps the count for sent reminders even if a later invite fails.
            await db.SaveChangesAsync(ct);
            sent++;
        }

        // After the reminders, every company that still has an unflagged invite is checked for the
        // all-received message.
        var pending = await db.StakeholderInvites.AsNoTracking()
            .Where(i => i.AllDoneNotifiedAt == null)
            .Select(i => i.CustomerId)
            .Distinct()
            .ToListAsync(ct);
        foreach (var customerId in pending)
            await NotifyWhenAllInAsync(customerId, ct);

        return sent;
    }

    /// <summary>De uitnodigingsmail naar een belanghebbende, met de inloglink, in de taal van de uitnodiging of van
    /// het bedrijf. De tekst wordt versleuteld in de mailwachtrij gezet.</summary>
    private async Task QueueInvitationMailAsync(Invitation invitation, Customer customer, string roles,
        string link, bool reminder, CancellationToken ct)
    {
        // The language comes from the invitation first and the company's preferred language
        // second, and the culture scope makes L produce that language until the method ends.
        var lang = await languages.ForAsync(ct, invitation.Language, customer.PreferredLanguage);
        using var _ = CultureScope.Use(lang);
        var brand = (await branding.GetAsync(ct)).Settings;
        // Without a company name in the branding, the localized generic name is used in the text.
        var us = string.IsNullOrEmpty(brand.CompanyName) ? L["Our office"].Value : brand.CompanyName;
        var text = InvitationText(invitation.DisplayName, invitation.Email, us, customer.DisplayName, roles, customer.AccountManager, link,
            invitation.ExpiresAt, TimeZoneInfo.Local, reminder, L, await FormAsync(customer.Id, ct) == LegalForm.PrivateIndividual);
        var created = clock.GetUtcNow();

        // The body is encrypted with a data protector; BodyProtected tells the sender to unprotect
        // it with the same purpose string. NextAttemptAt equal to CreatedAt makes the message due
        // right away.
        db.EmailOutbox.Add(new EmailOutboxMessage
        {
            Id = Guid.NewGuid(),
            Kind = EmailKind.Invitation,
            To = invitation.Email,
            Subject = Subject(brand.PortalName, customer.DisplayName, reminder, L),
            BodyText = protection.CreateProtector("CustomerPortal.EmailBody.v1").Protect(text),
            BodyProtected = true,
            Language = lang,
            RelatedCustomerId = customer.Id,
            RelatedInvitationId = invitation.Id,
            Status = EmailStatus.Pending,
            CreatedAt = created,
            NextAttemptAt = created,
        });
    }

    /// <summary>De uploadvraag voor een belanghebbende die al een portaalaccount heeft (<see cref="InviteAsync"/> en
    /// de <see cref="RemindAsync">herinnering</see>): geen nieuwe inloglink, maar een link naar zijn eigen scherm.</summary>
    private async Task QueueUploadMailAsync(string email, string name, string? language, Customer customer,
        string link, bool reminder, CancellationToken ct)
    {
        // Same language and culture choice as the invitation mail, using the account's language
        // instead of the invitation's.
        var lang = await languages.ForAsync(ct, language, customer.PreferredLanguage);
        using var _ = CultureScope.Use(lang);
        var brand = (await branding.GetAsync(ct)).Settings;
        var us = string.IsNullOrEmpty(brand.CompanyName) ? L["Our office"].Value : brand.CompanyName;
        var created = clock.GetUtcNow();

        // This message is a DocumentRequest mail linked only to the company, as no invitation
        // exists for a person with an account.
        db.EmailOutbox.Add(new EmailOutboxMessage
        {
            Id = Guid.NewGuid(),
            Kind = EmailKind.DocumentRequest,
            To = email,
            Subject = Subject(brand.PortalName, customer.DisplayName, reminder, L),
            BodyText = UploadText(name, us, customer.DisplayName, customer.AccountManager, link, reminder, L),
            Language = lang,
            RelatedCustomerId = customer.Id,
            Status = EmailStatus.Pending,
            CreatedAt = created,
            NextAttemptAt = created,
        });
    }

    /// <summary>
    /// Portal name and company are passed through Plain, so they cannot add control characters to
    /// the subject.
    /// </summary>
    public static string Subject(string portalName, string company, bool reminder, IStringLocalizer L) => reminder
        ? L["{0}: reminder, your ID document for {1}", Plain(portalName), Plain(company)]
        : L["{0}: your ID document for {1}", Plain(portalName), Plain(company)];

    public static string InvitationText(string name, string email, string us, string company, string roles,
        AccountManager? manager, string link, DateTimeOffset expires, TimeZoneInfo timeZone, bool reminder, IStringLocalizer L, bool privateClient = false)
    {
        // The expiry is shown in the given time zone with an explicit offset. Example: an offset
        // of +02:00 gives "(UTC+02:00)".
        var local = TimeZoneInfo.ConvertTime(expires, timeZone);
        var offset = local.Offset;
        // The sign is added by hand because the hh\:mm TimeSpan format prints no sign; an offset
        // of -05:00 would otherwise also appear as "05:00".
        var when = local.ToString(L["d MMMM yyyy 'at' HH:mm"], LocalizerCulture.FormatCulture(L)) + $" (UTC{(offset < TimeSpan.Zero ? "-" : "+")}{offset:hh\\:mm})";

        var text = new System.Text.StringBuilder()
            .Append(L["Hello {0},", Plain(name)]).Append("\n\n");
        if (reminder) text.Append(L["A friendly reminder: we have not received your ID document yet."]).Append(' ');
        // The private-client wording takes priority; otherwise the role phrase is only added when
        // RolesText produced one.
        text.Append(privateClient
                ? L["{0} works for you. The law (Wwft) asks us to identify our clients.", Plain(us)]
                : roles.Length > 0
                    ? L["{0} works for {1}. The law (Wwft) asks us to identify everyone who owns or runs the company; you are {2}.", Plain(us), Plain(company), Plain(roles)]
                    : L["{0} works for {1}. The law (Wwft) asks us to identify everyone who owns or runs the company.", Plain(us), Plain(company)]).Append("\n\n")
            .Append(privateClient
                ? L["Please upload a copy of your passport or ID card in our secure portal. You get your own login."]
                : L["Please upload a copy of your passport or ID card in our secure portal. You get your own login: you only see your own details, nothing of the company."]).Append("\n\n")
            .Append(BrandedEmail.Button(L["Accept the invitation"], link)).Append("\n\n")
            .Append(L["How it works:"]).Append('\n')
            .Append(L["1. Select Accept the invitation."]).Append('\n')
            .Append(L["2. Choose a password."]).Append('\n')
            .Append(L["3. Set up two-step sign-in with an authenticator app on your phone, such as Microsoft Authenticator or Google Authenticator. This takes about two minutes."]).Append('\n')
            .Append(L["4. Upload a photo or PDF of your passport or ID card (front and back)."]).Append("\n\n")
            .Append(L["This invitation is personal: it is for {0} only, works once and is valid until {1}.", Plain(email), when]).Append("\n\n");
        // Both mail texts end through Ending, so the contact line, the safety notes and the plain
        // link are the same in each.
        return Ending(text, us, manager, link, L);
    }

    /// <summary>
    /// The upload text has no expiry or steps, because the person already signs in with an existing
    /// account.
    /// </summary>
    public static string UploadText(string name, string us, string company, AccountManager? manager, string link, bool reminder, IStringLocalizer L) =>
        Ending(new System.Text.StringBuilder()
            .Append(L["Hello {0},", Plain(name)]).Append("\n\n")
            .Append(reminder ? L["A friendly reminder: we have not received your ID document yet."] + " " : "")
            .Append(L["{0} works for {1}. The law (Wwft) asks us to identify everyone who owns or runs the company.", Plain(us), Plain(company)]).Append("\n\n")
            .Append(L["Please upload a copy of your passport or ID card. Sign in as usual: one ID document counts for every company you are involved in."]).Append("\n\n")
            .Append(BrandedEmail.Button(L["Upload my ID document"], link)).Append("\n\n"), us, manager, link, L);

    /// <summary>
    /// Appends the closing part of every mail and returns the finished text; the link is repeated
    /// in plain form after the button.
    /// </summary>
    private static string Ending(System.Text.StringBuilder text, string us, AccountManager? manager, string link, IStringLocalizer L)
    {
        // The contact line is only added when an account manager is set and active.
        if (manager != null && manager.IsActive) text.Append(L["Questions? Reply to this email or contact your advisor, {0} ({1}).", Plain(manager.DisplayName), Plain(manager.Email)]).Append("\n\n");
        return text.Append(L["We never ask for your citizen service number (BSN)."]).Append(' ').Append(L["{0} will never ask for your password or sign-in code by email or phone.", Plain(us)]).Append("\n\n")
            .Append(L["Button not working? Copy this address into your browser:"]).Append('\n').Append(link).ToString();
    }

    /// <summary>
    /// Removes every control character, such as line breaks, from a value; null becomes an empty
    /// string.
    /// </summary>
    private static string Plain(string value) => new string((value ?? "").Where(c => !char.IsControl(c)).ToArray());
}
