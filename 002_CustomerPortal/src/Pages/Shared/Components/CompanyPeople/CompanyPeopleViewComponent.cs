/*
 * Builds the model for a company's people panel from the customer, its person roles and its
 * invitations, all read without change tracking. Each role becomes a row marked current by its end
 * date and carrying the person's portal status. Members are the company's login memberships plus
 * each open invitation not already matched to one of those logins. Ownership warnings and the
 * total share use current rows only, and a person search runs only when the query string holds a
 * search term.
 */
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Persons;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Pages.Shared.Components.CompanyPeople;

public class CompanyPeopleViewComponent(
    AppDbContext db,
    PersonPhotos photos,
    PersonAccounts personAccounts,
    RememberedDevices remembered,
    StaffScopes scopes,
    TimeProvider clock) : ViewComponent
{
    /// <summary>
    /// Query-string key read further down; any non-blank value runs the person search and fills the
    /// pick model.
    /// </summary>
    public const string PersonQueryKey = "personq";
    public const string PickAnchor = "person-pick";

    /// <summary>
    /// ViewData key that receives the number of distinct persons with a role here, not the number
    /// of members.
    /// </summary>
    public const string CountKey = "CompanyPeople.Count";

    /// <summary>
    /// Current is true when the role has no end date or ends today or later.
    /// </summary>
    public record Row(PersonCompanyRole Role, bool Current, bool Ubo, PortalStatus Portal);

    /// <summary>
    /// Person is null when the login or invitation matches no person holding a role here; Account
    /// is null for members added from an invitation alone.
    /// </summary>
    public record Member(
        Person? Person,
        string Name,
        string? Email,
        List<Row> Roles,
        PortalStatus? Portal,
        AppUser? Account,
        Invitation? Invitation);

    public record ViewModel(
        Guid CustomerId,
        string CustomerName,
        LegalForm LegalForm,
        List<Row> Rows,
        Dictionary<Guid, string> Photos,
        List<Ownership.Warning> Warnings,
        decimal TotalShare,
        string? ParentName,
        decimal? ParentShare,
        PersonPickModel? Pick,
        string ReturnUrl,
        List<PersonCompanyRole> DirectorCandidates,
        PersonCompanyRole? AutoDirector,
        List<AccountProposal> Proposals,
        bool MayManageAccounts,
        List<Member> Members,
        List<Invitation> EarlierInvitations,
        bool RememberDeviceAllowed,
        DateTimeOffset Now,
        ClientKind Kind = ClientKind.Other);

    public record PersonPickModel(
        string Query,
        List<PersonPickHit> Hits,
        int Total,
        string SearchUrl);

    /// <summary>
    /// The company's people with their roles and portal state, and the logins that work for the
    /// company with their open invitations.
    /// </summary>
    public async Task<IViewComponentResult> InvokeAsync(Guid customerId)
    {
        var ct = HttpContext.RequestAborted;
        var now = clock.GetUtcNow();
        var today = DateOnly.FromDateTime(now.UtcDateTime);
        // SingleAsync throws when no customer has this id, so the component fails rather than
        // rendering an empty panel.
        var customer = await db.Customers.AsNoTracking().Include(c => c.Profile).Include(c => c.ParentCustomer)
            .SingleAsync(c => c.Id == customerId, ct);
        var roles = await db.PersonCompanyRoles.AsNoTracking().Include(r => r.Person)
            .Where(r => r.CustomerId == customerId).OrderBy(r => r.Person.DisplayName).ToListAsync(ct);
        // A person holding several roles, such as director and shareholder, yields two rows but
        // one entry here, so statuses and photos are fetched once per person.
        var persons = roles.Select(r => r.Person).DistinctBy(p => p.Id).ToList();
        var statuses = await personAccounts.StatusesAsync(customerId, persons, ct);
        var none = new PortalStatus(PortalState.NotInvited);
        // With today as the 10th, a role ending on the 10th is current and one ending on the 9th
        // is not; a person with no status gets NotInvited.
        var rows = roles.Select(r => new Row(r, r.EndDate == null || r.EndDate >= today, r.IsUbo,
            statuses.GetValueOrDefault(r.PersonId) ?? none)).ToList();

        // Newest expiry first, so the email match below takes the open invitation that expires
        // last.
        var invitations = await db.Invitations.AsNoTracking().Where(i => i.CustomerId == customerId)
            .OrderByDescending(i => i.ExpiresAt).ToListAsync(ct);
        var members = (await db.CustomerMemberships.AsNoTracking().Include(m => m.User)
                .Where(m => m.CustomerId == customerId).ToListAsync(ct))
            .Select(m =>
            {
                // Persons come only from roles, so a login whose person has no role here gets no
                // person, an empty role list and no portal status.
                var person = persons.FirstOrDefault(p => p.Id == m.User.PersonId);
                return new Member(person, m.User.DisplayName, m.User.Email,
                    rows.Where(r => person != null && r.Role.PersonId == person.Id).ToList(),
                    person is null ? null : statuses.GetValueOrDefault(person.Id), m.User,
                    invitations.FirstOrDefault(i => i.IsOpen(now) && string.Equals(i.Email, m.User.Email, StringComparison.OrdinalIgnoreCase)));
            })
            .ToList();
        // An open invitation for someone without a login here is a member too, with no account.
        members.AddRange(invitations.Where(i => i.IsOpen(now) && !members.Any(m => m.Invitation?.Id == i.Id))
            .Select(i =>
            {
                // Same linking as for logins, keyed by the invitation's person id instead of the
                // user's.
                var person = persons.FirstOrDefault(p => p.Id == i.PersonId);
                return new Member(person, i.DisplayName, i.Email,
                    rows.Where(r => person != null && r.Role.PersonId == person.Id).ToList(),
                    person is null ? null : statuses.GetValueOrDefault(person.Id), null, i);
            }));
        // Sorting after both sources are merged places invitation-only members among the logins by
        // name, ignoring case.
        members = members.OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

        var form = customer.Profile?.LegalForm ?? LegalForm.Unknown;
        // Ended roles are dropped, so they add nothing to the ownership warnings or the total
        // share.
        var current = rows.Where(r => r.Current)
            .Select(r => new Ownership.RoleRow(r.Role.Role, r.Role.SharePercent, r.Role.IsUbo, r.Role.EndDate)).ToList();
        var hasParent = customer.ParentCustomerId != null;
        var personQuery = HttpContext.Request.Query[PersonQueryKey].ToString();
        PersonPickModel? pick = null;
        if (!string.IsNullOrWhiteSpace(personQuery))
        {
            // Search results are limited to what the signed-in user's staff scopes allow.
            var (hits, total) = await PersonPick.FindAsync(db, await scopes.ForAsync(HttpContext.User, ct), customerId, personQuery, today, ct);
            pick = new PersonPickModel(personQuery, hits, total, HttpContext.Request.Path);
        }
        // The stored value is a role id, matched as text against this company's roles; no match
        // leaves the auto director null.
        var autoDirector = TempData[Pages.Admin.Persons.RolesModel.AutoDirectorKey]?.ToString() is { } autoId
            ? roles.FirstOrDefault(r => r.Id.ToString() == autoId) : null;
        // Invitations that are no longer open at the captured time go to the earlier-invitations
        // list.
        var model = new ViewModel(customerId, customer.DisplayName, form, rows,
            await photos.VersionsAsync(persons.Select(p => p.Id), ct),
            Ownership.Check(form, current, hasParent, customer.ParentSharePercent, customer.ParentIsDirector),
            Ownership.TotalShare(current, customer.ParentSharePercent),
            customer.ParentCustomer?.DisplayName, customer.ParentSharePercent, pick,
            HttpContext.Request.Path + HttpContext.Request.QueryString, [], autoDirector,
            await personAccounts.ProposalsAsync(customerId, ct),
            await personAccounts.MayManageAsync(HttpContext.User, customerId, ct), members,
            invitations.Where(i => !i.IsOpen(now)).ToList(), await remembered.AllowedAsync(ct), now,
            ClientKinds.Of(form, customer.IsZzp));
        ViewData[CountKey] = persons.Count;
        return View(model);
    }
}
