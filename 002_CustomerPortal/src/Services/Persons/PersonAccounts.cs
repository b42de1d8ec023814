using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Security.Claims;
using System.Text;
using CustomerPortal.Data;
using CustomerPortal.Services.Localization;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Persons;

// Links customer logins to the people on a company's record: proposes matches (an exact email
// match, or the login's name reading as the person's), links and unlinks them on staff's word,
// remembers declined matches (PersonAccountRejection), and invites people to the portal.
public class PersonAccounts(
    AppDbContext db,
    AuditLog audit,
    InvitationService invitations,
    Notifier notifier,
    CustomerPortal.Services.Licensing.LicenseService licenses,
    UserManager<AppUser> users,
    TimeProvider clock,
    IStringLocalizer<SharedResource> L,
    StaffScopes scopes)
{
    // The roles for which a person is suggested for a portal account.
    public static readonly CompanyRole[] SuggestedRoles = CompanyAccessRoles.All;

    // Whether a role is one of the suggested ones.
    public static bool IsSuggested(CompanyRole role) => SuggestedRoles.Contains(role);

    /// <summary>
    /// Today is taken as the UTC calendar date, so role end dates and contact periods turn over at
    /// UTC midnight.
    /// </summary>
    private DateOnly Today() => DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);

    public async Task<bool> MayManageAsync(ClaimsPrincipal user, Guid customerId, CancellationToken ct = default)
        => await scopes.MayManageCustomerAsync(user, customerId, ct);

    /// <summary>Candidate couplings of LOGINS to PEOPLE for one company, with how firmly each matches.
    /// Only customer logins of the company without a person, and people with a role at the company that
    /// no login among its members is linked to, are considered. Declined pairs are left out. Ordered by
    /// firmness, then person name, then email.</summary>
    public async Task<List<AccountProposal>> ProposalsAsync(Guid customerId, CancellationToken ct = default)
    {
        var customer = await db.Customers.AsNoTracking()
            .Where(c => c.Id == customerId).Select(c => c.DisplayName).SingleOrDefaultAsync(ct);
        // An unknown company yields no proposals rather than an error.
        if (customer is null) return [];

        var accounts = await db.CompanyUsers(customerId).AsNoTracking()
            .Where(u => u.UserType == UserType.Customer && u.PersonId == null)
            .Select(u => new { u.Id, u.Email, u.DisplayName }).ToListAsync(ct);
        // Without an unlinked customer login, there is nothing to propose, and people are not
        // loaded.
        if (accounts.Count == 0) return [];

        // Only a login that is a member of this company excludes a person. A person linked to a
        // login at another company is still proposed here.
        var persons = await db.Persons.AsNoTracking()
            .Where(p => db.PersonCompanyRoles.Any(r => r.PersonId == p.Id && r.CustomerId == customerId)
                && !db.Users.Any(u => u.PersonId == p.Id
                    && db.CustomerMemberships.Any(m => m.UserId == u.Id && m.CustomerId == customerId)))
            .Select(p => new { p.Id, p.DisplayName, p.FirstName, p.LastName, p.Email }).ToListAsync(ct);

        var userIds = accounts.Select(a => a.Id).ToList();
        var rejected = (await db.PersonAccountRejections.AsNoTracking()
            .Where(r => userIds.Contains(r.UserId))
            .Select(r => new { r.UserId, r.PersonId }).ToListAsync(ct))
            .Select(r => (r.UserId, r.PersonId)).ToHashSet();

        var proposals = new List<AccountProposal>();
        foreach (var account in accounts)
        {
            // Declined pairs are dropped in both the email and the name path. A rejection
            // suppresses the pair however it would have matched.
            var sameEmail = persons.Where(p => !rejected.Contains((account.Id, p.Id)) && !string.IsNullOrWhiteSpace(p.Email)
                && !string.IsNullOrWhiteSpace(account.Email)
                && string.Equals(p.Email!.Trim(), account.Email.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            // A display name that is an email address is no name to match on.
            var name = account.DisplayName.Contains('@') ? "" : NormalizeName(account.DisplayName);
            // A name match is looked for only when no email match exists for this login. An email
            // match therefore hides every name candidate for the same login.
            var byName = sameEmail.Count > 0 ? [] : persons.Where(p => !rejected.Contains((account.Id, p.Id))
                && name.Length > 0 && (NormalizeName(p.DisplayName) == name
                    || NormalizeName(p.FirstName + " " + p.LastName) == name)).ToList();
            proposals.AddRange(sameEmail.Select(p => new AccountProposal(account.Id, account.Email ?? "",
                account.DisplayName, p.Id, p.DisplayName, customerId, customer, MatchStrength.Email)));
            proposals.AddRange(byName.Select(p => new AccountProposal(account.Id, account.Email ?? "",
                account.DisplayName, p.Id, p.DisplayName, customerId, customer, MatchStrength.Name)));
        }
        // Strength is sorted descending, so a value's position in MatchStrength decides which
        // proposals come first.
        return [.. proposals.OrderByDescending(p => p.Strength).ThenBy(p => p.PersonName).ThenBy(p => p.Email)];
    }

    /// <summary>The proposals, across all companies the person has a role at, that couple this person.</summary>
    public async Task<List<AccountProposal>> ProposalsForPersonAsync(Guid personId, CancellationToken ct = default)
    {
        var customerIds = await db.PersonCompanyRoles.AsNoTracking()
            .Where(r => r.PersonId == personId).Select(r => r.CustomerId).Distinct().ToListAsync(ct);
        var list = new List<AccountProposal>();
        foreach (var customerId in customerIds)
            list.AddRange((await ProposalsAsync(customerId, ct)).Where(p => p.PersonId == personId));
        return list;
    }

    // Letter by letter for comparison: case, punctuation and spacing do not count, and an accent
    // is no difference. Combining marks are dropped, letters kept.
    public static string NormalizeName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        var s = name.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : ' ');
        // Splitting and rejoining collapses runs of spaces. For example, "Zoë  O'Brien" becomes
        // "zoe o brien": the diaeresis is split off by FormD and dropped, and the apostrophe
        // becomes a space.
        return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Couples a customer login to a person with a role at one of the login's companies, as
    /// confirmed by staff. Null, or why it cannot be done.</summary>
    public async Task<string?> LinkAsync(Guid userId, Guid personId, CancellationToken ct = default)
    {
        var user = await db.Users.Where(u => u.Id == userId && u.UserType == UserType.Customer && u.CustomerId != null)
            .SingleOrDefaultAsync(ct);
        if (user is null) return L["This account no longer exists."];
        // Linking the pair that is already linked succeeds, so repeating a confirmation is
        // harmless. Any other existing link is refused, not replaced.
        if (user.PersonId is not null) return user.PersonId == personId ? null : L["This account is already linked to a person."].Value;
        var person = await db.Persons.Where(p => p.Id == personId
            && db.PersonCompanyRoles.Any(r => r.PersonId == p.Id
                && db.CustomerMemberships.Any(m => m.UserId == user.Id && m.CustomerId == r.CustomerId))).SingleOrDefaultAsync(ct);
        if (person is null) return L["This person is not linked to the account's company."];
        user.PersonId = person.Id;
        // ExecuteDeleteAsync runs at once, outside the SaveChangesAsync below. The earlier
        // rejection of this pair is removed so it cannot linger against a confirmed link.
        await db.PersonAccountRejections.Where(r => r.UserId == userId && r.PersonId == personId).ExecuteDeleteAsync(ct);
        audit.Add("person.linked_to_account", user.CustomerId, nameof(Person), person.Id.ToString(),
            new { person = person.DisplayName, account = user.Email, via = "confirmed by staff" });
        await db.SaveChangesAsync(ct);
        return null;
    }

    /// <summary>The login is not for this person — recorded once, and not proposed again.</summary>
    public async Task<bool> RejectAsync(Guid userId, Guid personId, string actorName, CancellationToken ct = default)
    {
        var account = await db.Users.AsNoTracking().Where(u => u.Id == userId && u.UserType == UserType.Customer)
            .Select(u => new { u.Email, u.CustomerId }).SingleOrDefaultAsync(ct);
        var person = await db.Persons.AsNoTracking().Where(p => p.Id == personId)
            .Select(p => p.DisplayName).SingleOrDefaultAsync(ct);
        if (account is null || person is null) return false;
        // At most one rejection is stored per pair. A repeat call returns true without a second
        // row or audit entry.
        var already = await db.PersonAccountRejections.AnyAsync(r => r.UserId == userId && r.PersonId == personId, ct);
        if (!already)
        {
            db.PersonAccountRejections.Add(new PersonAccountRejection
            {
                UserId = userId, PersonId = personId, RejectedAt = clock.GetUtcNow(), RejectedByName = actorName,
            });
            audit.Add("person.account_link_rejected", account.CustomerId, nameof(Person), personId.ToString(),
                new { person, account.Email });
            await db.SaveChangesAsync(ct);
        }
        return true;
    }

    /// <summary>The account stays, the coupling goes.</summary>
    public async Task<bool> UnlinkAsync(Guid userId, CancellationToken ct = default)
    {
        var user = await db.Users.Include(u => u.Person).SingleOrDefaultAsync(u => u.Id == userId
            && u.UserType == UserType.Customer, ct);
        if (user?.PersonId is not { } personId) return false;
        // The person's name comes from the included navigation and is written into the audit entry
        // before the link is cleared.
        audit.Add("person.unlinked_from_account", user.CustomerId, nameof(Person), personId.ToString(),
            new { person = user.Person?.DisplayName, user.Email });
        user.PersonId = null;
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>The audit entry for a person linked to an account through an account invitation sent to them.</summary>
    public static void AuditLinkedByInvitation(AuditLog audit, Invitation invitation, AppUser user)
    {
        if (invitation.Kind == InvitationKind.Customer && invitation.PersonId is { } personId)
            audit.Add("person.linked_to_account", invitation.CustomerId, nameof(Person), personId.ToString(),
                new { account = user.Email, via = "invitation sent to the person" }, user.Id, user.Email);
    }

    /// <summary>Everyone with a role at the company, with their roles (the current ones, or all of them
    /// when none is current) and where they stand with the portal. A person is suggested when a current
    /// role is a suggested one and the person is alive. Ordered by last name, then first name.</summary>
    public async Task<List<InviteCandidate>> CandidatesAsync(Guid customerId, CancellationToken ct = default)
    {
        var today = Today();
        var roles = await db.PersonCompanyRoles.AsNoTracking().Where(r => r.CustomerId == customerId)
            .Include(r => r.Person).ToListAsync(ct);
        var persons = roles.Select(r => r.Person).DistinctBy(p => p.Id).ToList();
        var statuses = await StatusesAsync(customerId, persons, ct);
        return persons.Select(p =>
        {
            var r = roles.Where(r => r.PersonId == p.Id).ToList();
            // Suggestion uses only current roles. The fallback to all roles only affects what is
            // displayed, so a person with only ended roles is listed but never suggested.
            var current = r.Where(r => Ownership.IsCurrent(r.EndDate, today)).Select(r => r.Role).Distinct().Order().ToList();
            return new InviteCandidate(p, current.Count > 0 ? current : r.Select(r => r.Role).Distinct().Order().ToList(),
                statuses[p.Id], current.Any(IsSuggested) && p.DateOfDeath is null);
        }).OrderBy(c => c.Person.LastName).ThenBy(c => c.Person.FirstName).ToList();
    }

    /// <summary>
    /// A person with no role at this company still gets a candidate, with no roles and not
    /// suggested, as long as the person exists.
    /// </summary>
    public async Task<InviteCandidate?> CandidateAsync(Guid customerId, Guid personId, CancellationToken ct = default)
        => (await CandidatesAsync(customerId, ct)).FirstOrDefault(c => c.Person.Id == personId)
           ?? (await db.Persons.AsNoTracking().SingleOrDefaultAsync(p => p.Id == personId, ct) is { } p
               ? new InviteCandidate(p, [], (await StatusesAsync(customerId, [p], ct))[p.Id])
               : null);

    /// <summary>Where each of the given people stands with the portal — in a single pass, the
    /// accounts and open invitations being loaded once for all of them rather than per person.</summary>
    public async Task<Dictionary<Guid, PortalStatus>> StatusesAsync(Guid customerId, IReadOnlyCollection<Person> persons,
        CancellationToken ct = default)
    {
        var ids = persons.Select(p => p.Id).ToList();
        var now = clock.GetUtcNow();
        // This is a query that is not run here. It is composed into the accounts query below as a
        // subquery.
        var contacts = db.ContactMemberships(Today()).Where(m => m.CustomerId == customerId).Select(m => m.UserId);
        var accounts = await db.Users.AsNoTracking()
            .Where(u => u.PersonId != null && ids.Contains(u.PersonId.Value))
            .Select(u => new { PersonId = u.PersonId!.Value, u.Email, CustomerId = u.CustomerId, Company = u.Customer == null ? null : u.Customer.DisplayName,
                Here = db.CustomerMemberships.Any(m => m.UserId == u.Id && m.CustomerId == customerId), Contact = contacts.Contains(u.Id) })
            .ToListAsync(ct);
        // Invitations are loaded either by person id or by company. An invitation here that
        // carries no person id can then still count for a person through its email address.
        var invitations = await db.Invitations.AsNoTracking()
            .Where(i => i.Kind == InvitationKind.Customer && i.RedeemedAt == null && i.RevokedAt == null && i.ExpiresAt > now
                && ((i.PersonId != null && ids.Contains(i.PersonId.Value)) || i.CustomerId == customerId))
            .Select(i => new { i.PersonId, CustomerId = i.CustomerId, i.Email, i.ExpiresAt }).ToListAsync(ct);
        // These are put in the same upper-case invariant form as NormalizedEmail so the database
        // comparison can match them directly.
        var emails = persons.Where(p => !string.IsNullOrWhiteSpace(p.Email)).Select(p => p.Email!.Trim().ToUpperInvariant()).Distinct().ToList();
        var takenEmails = await db.Users.AsNoTracking().Where(u => u.NormalizedEmail != null && emails.Contains(u.NormalizedEmail))
            .Select(u => u.NormalizedEmail!).ToListAsync(ct);
        var taken = takenEmails.ToHashSet();
        var statuses = new Dictionary<Guid, PortalStatus>();
        foreach (var p in persons)
        {
            var here = accounts.FirstOrDefault(a => a.PersonId == p.Id && a.Here);
            // Of several open invitations, the one expiring last is reported.
            var invited = invitations.Where(i => i.PersonId == p.Id || (i.CustomerId == customerId
                    && !string.IsNullOrWhiteSpace(p.Email) && string.Equals(i.Email, p.Email!.Trim(), StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(i => i.ExpiresAt).FirstOrDefault();
            var elsewhere = accounts.FirstOrDefault(a => a.PersonId == p.Id);
            // The order of these tests decides the state shown. A login that is a member here
            // outranks an open invitation, which outranks a login at another company, which
            // outranks an address already in use. So a person with both a login elsewhere and an
            // open invitation here shows as Invited.
            statuses[p.Id] =
                here is not null ? new PortalStatus(PortalState.HasAccount, here.Email, Contact: !here.Contact) :
                invited is not null ? new PortalStatus(PortalState.Invited, invited.Email, invited.ExpiresAt) :
                elsewhere is not null ? new PortalStatus(PortalState.AccountElsewhere, elsewhere.Email, null, elsewhere.Company, elsewhere.CustomerId) :
                string.IsNullOrWhiteSpace(p.Email) || !taken.Contains(p.Email.Trim().ToUpperInvariant()) ? new PortalStatus(PortalState.NotInvited) :
                new PortalStatus(PortalState.NameClaimed, p.Email!.Trim());
        }
        return statuses;
    }

    // The language a person is to be written to: their own first, the company's, then the session's.
    public static string LanguageFor(Person person, Customer customer)
        => Languages.Normalize(person.PreferredLanguage) ?? Languages.Normalize(customer.PreferredLanguage)
           ?? Languages.Current;

    // Invite a person of the company to the portal, at the given email or the person's own. Refused for an
    // inactive company, a deceased person, an invalid address, a person who already has an account or an
    // open invitation, an address already in use, or when the licence does not allow another invitation.
    public async Task<PersonInviteResult> InviteAsync(Guid customerId, Guid personId, string? email,
        string? language, bool sendEmail, Guid createdBy, Func<string, string> link, CancellationToken ct = default, bool stakeholderOnly = false)
    {
        var customer = await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == customerId, ct);
        var person = await db.Persons.SingleOrDefaultAsync(p => p.Id == personId, ct);
        // A missing company and a missing person give the same message.
        if (customer is null || person is null) return new PersonInviteResult(L["This person is not linked to this company."], null, null);
        if (customer.Status != CustomerStatus.Active)
            return new PersonInviteResult(L["This customer is not active. Reactivate it before sending invitations."], null, null);
        if (person.DateOfDeath is not null)
            return new PersonInviteResult(L["{0} has died and is not invited.", person.DisplayName], null, null);
        // An explicit address wins over the person's stored one. Both are trimmed before use.
        var to = string.IsNullOrWhiteSpace(email) ? person.Email?.Trim() : email.Trim();
        if (string.IsNullOrEmpty(to))
            return new PersonInviteResult(L["Enter {0}'s email address.", person.DisplayName], null, null);
        // The mail goes where this says, so it must be a real address. Checked before anything is minted.
        if (to.Length > 320 || !new EmailAddressAttribute().IsValid(to))
            return new PersonInviteResult(L["\"{0}\" is not a valid email address.", to], null, null);
        // Only a login here or an open invitation blocks at this point. A login elsewhere or an
        // address in use passes here, and the address check below catches the latter.
        var state = (await StatusesAsync(customerId, [person], ct))[person.Id].State;
        if (state is PortalState.HasAccount or PortalState.Invited)
            return new PersonInviteResult(L["{0} already has an account or an open invitation.", person.DisplayName], null, null);
        // This looks up the address actually being invited, which can differ from the person's
        // stored email.
        if (await users.FindByEmailAsync(to) is not null)
            return new PersonInviteResult(L["An account with this email address already exists."], null, null);
        // The licence is checked last, after every check that is about the person or address.
        var blocked = await licenses.CheckInviteAsync(customerId, ct);
        if (blocked is not null) return new PersonInviteResult(blocked, null, null);

        // The invited address is stored on the person only when the person has none. An explicit
        // different address never overwrites a stored one.
        if (string.IsNullOrWhiteSpace(person.Email))
        {
            person.Email = to;
            person.UpdatedAt = clock.GetUtcNow();
            audit.Add("person.updated", person.ClientCustomerId, nameof(Person), person.Id.ToString(), new { person.DisplayName, email = to });
        }
        var issued = await invitations.CreateAsync(InvitationKind.Customer, customerId, to, person.DisplayName, createdBy,
            language: Languages.Normalize(language) ?? LanguageFor(person, customer), ct: ct, personId: person.Id, stakeholderOnly: stakeholderOnly);
        await notifier.QueueAsync(customer, customer.AccountManagerId, "contact invited", [$"{issued.Invitation.DisplayName} <{issued.Invitation.Email}>"], ct);
        var url = link(issued.Token);
        if (sendEmail) await notifier.QueueInvitationAsync(issued.Invitation, url, ct);
        // The person change and audit entries are committed in this single save, after the
        // invitation link has been built and any email queued.
        await db.SaveChangesAsync(ct);
        return new PersonInviteResult(null, issued.Invitation, url);
    }
}

/// <summary>Where a company's person stands with the portal: no login and no open invitation, an open
/// invitation, a login that is a member of this company, a login linked at another company only, or
/// no login of their own while their email address is already in use by one.</summary>
public enum PortalState { NotInvited, Invited, HasAccount, AccountElsewhere, NameClaimed }

/// <param name="State">The position among the possibilities.</param>
/// <param name="Email">The email the login or the open invitation is for, when there is one.</param>
/// <param name="Expires">The open invitation's deadline, when there is one.</param>
/// <param name="Company">The company of a login linked elsewhere, when that is the one there is.</param>
/// <param name="CustomerId">The company id of a login linked elsewhere, when that is the one there is.</param>
/// <param name="Contact">For a login that is a member here: set when it is not among the company's current contacts.</param>
public record PortalStatus(PortalState State, string? Email = null, DateTimeOffset? Expires = null,
    string? Company = null, Guid? CustomerId = null, bool Contact = false);
public record InviteCandidate(Person Person, IReadOnlyList<CompanyRole> Roles, PortalStatus Status, bool Suggested = false)
{
    public bool HasEmail => !string.IsNullOrWhiteSpace(Person.Email);
    // InviteAsync refuses a person who has died, has a login here or an open invitation.
    public bool CanInvite => Person.DateOfDeath is null && Status.State is not (PortalState.HasAccount or PortalState.Invited);
}
