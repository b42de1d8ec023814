using System.Security.Claims;
using CustomerPortal.Data;
using Entrepreneurs = CustomerPortal.Services.Persons.Entrepreneurs;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services;

public class StaffScopes
{
    private readonly AppDbContext _db;
    private readonly TimeProvider _clock;

    private (string UserId, StaffScope Scope)? _cached;

    public StaffScopes(AppDbContext db, TimeProvider clock)
    { _db = db; _clock = clock; }

    // Who counts as an administrator here — Owner or Admin.
    public static bool IsAdministrator(ClaimsPrincipal user) =>
        user.IsInRole("Owner") || user.IsInRole("Admin");

    // Resolved once and cached on this service: a second call for the same user
    // returns the same scope without reading the tables again.
    public async Task<StaffScope> ForAsync(ClaimsPrincipal user, CancellationToken ct = default)
    {
        var userId = user.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
        // The cache holds one user; a call for a different user replaces it. A missing
        // NameIdentifier is cached under null like any other id.
        if (_cached is { } cached && cached.UserId == userId)
            return cached.Scope;

        var scope = await LoadAsync(user, userId, ct);
        _cached = (userId, scope);
        return scope;
    }

    private async Task<StaffScope> LoadAsync(ClaimsPrincipal user, string? id, CancellationToken ct)
    {
        var userId = Guid.TryParse(id, out var parsed) ? parsed : (Guid?)null;

        // Administrator is checked before the user id is parsed, so an administrator whose id is
        // not a Guid still sees everything.
        if (IsAdministrator(user))
            return new StaffScope(userId, SeesAll: true, AccountManagerId: null, IsAdministrator: true);

        // A signed-in user who is not in the Manager role has nothing:
        // no scope — and every query below walks to nothing.
        if (userId is null || !user.IsInRole("Manager"))
            return StaffScope.None with { UserId = userId };

        // SingleOrDefaultAsync throws if two active account-manager rows share this user id.
        var manager = await _db.AccountManagers.AsNoTracking()
            .Where(m => m.UserId == userId && m.IsActive)
            .Select(m => new { m.Id, m.SeesAllCustomers })
            .SingleOrDefaultAsync(ct);

        // A Manager with no active account-manager row keeps a user id but no account manager id,
        // so every filter below matches nothing.
        return manager is null
            ? new StaffScope(userId, SeesAll: false, AccountManagerId: null, IsAdministrator: false)
            : new StaffScope(userId, manager.SeesAllCustomers, manager.Id, IsAdministrator: false);
    }

    // ---- Customers ----

    // An administrator sees every customer; an account manager their own ones and the
    // shielded ones they advise.
    public IQueryable<Customer> Customers(StaffScope scope) => Customers(_db.Customers, scope);

    /// <summary>
    /// Checking AccountManagerId for null inside the predicate keeps a scope without a manager from
    /// matching customers whose own AccountManagerId is null.
    /// </summary>
    public static IQueryable<Customer> Customers(IQueryable<Customer> query, StaffScope scope) =>
        scope.SeesAll ? query
            : query.Where(c => scope.AccountManagerId != null
                && (c.AccountManagerId == scope.AccountManagerId
                    || (c.IsShielded && c.ShieldAdvisors.Any(a => a.AccountManagerId == scope.AccountManagerId))));

    public async Task<bool> MayManageCustomerAsync(
        ClaimsPrincipal user, Guid customerId, CancellationToken ct = default)
    {
        var scope = await ForAsync(user, ct);

        return await Customers(scope).AnyAsync(c => c.Id == customerId, ct);
    }

    // ---- People ----

    // Today's date in UTC, from the injected clock.
    private DateOnly Today() => DateOnly.FromDateTime(_clock.GetUtcNow().UtcDateTime);

    /// <summary>
    /// Today is taken from the injected clock at query build time, so tests can fix the date.
    /// </summary>
    public IQueryable<Person> Persons(StaffScope scope) =>
        Persons(_db, _db.Persons, scope, Today());

    public static IQueryable<Person> Persons(AppDbContext db, IQueryable<Person> query, StaffScope scope, DateOnly today)
    {
        if (scope.SeesAll) return query;

        var manager = scope.AccountManagerId;

        // The people an account manager reaches directly: their own, those at one of
        // their customers, those with an active role at one, users of or members at one,
        // and members of one of their families.
        var direct = db.Persons
            .Where(p => manager != null
                && (p.AccountManagerId == manager
                    || (p.ClientCustomer != null && p.ClientCustomer.AccountManagerId == manager)
                    || p.CompanyRoles.Any(r =>
                        r.Customer.AccountManagerId == manager && (r.EndDate == null || r.EndDate >= today))
                    || db.Users.Any(u => u.PersonId == p.Id
                        && (db.Customers.Any(c => c.Id == u.CustomerId && c.AccountManagerId == manager)
                            || db.CustomerMemberships.Any(m => m.UserId == u.Id && m.Customer.AccountManagerId == manager)))
                    || db.FamilyMembers.Any(m => m.PersonId == p.Id && m.Family.AccountManagerId == manager)))
            .Select(p => p.Id);

        // Those people, and anyone with a relation to one of them, at either end.
        return query.Where(p =>
            direct.Contains(p.Id)
            || db.PersonRelations.Any(r =>
                (r.PersonId == p.Id && direct.Contains(r.RelatedPersonId))
                || (r.RelatedPersonId == p.Id && direct.Contains(r.PersonId))));
    }

    // Sight of one person: through the scope above or, for someone who is no client,
    // as the advisor of the partner they are reached through.
    public async Task<bool> MaySeePersonAsync(
        ClaimsPrincipal user, Guid personId, CancellationToken ct = default)
    {
        var scope = await ForAsync(user, ct);

        // Checked first so the partner lookup below runs only when the ordinary scope fails.
        if (await Persons(scope).AnyAsync(p => p.Id == personId, ct))
            return true;

        if (scope.AccountManagerId is not { } manager
            || !await _db.Persons.AnyAsync(p => p.Id == personId && p.ClientCustomerId == null, ct))
            return false;

        var viaPartners = await Entrepreneurs.ViaPartnersAsync(_db, [personId], Today(), ct);
        return viaPartners.TryGetValue(personId, out var via) && via.AdvisorId == manager;
    }

}
