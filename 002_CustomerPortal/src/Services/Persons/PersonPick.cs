using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Persons;

// The global person picker (Layout drawer): find an EXISTING person to relate — to become a
// standby contact, be added as a family member, be linked as a broker.
//
// Unlike PersonSearch (which finds people to MERGE into a duplicate, and so searches every
// person), this is for relating someone into the portal, so the candidate set follows the
// portal's existing visibility rule: the people the caller's staff scope can already see
// PLUS anyone this company has already linked, since those are portal-visible today.
// A person the caller could not otherwise reach is simply not offered; PersonSearch remains
// the tool for reaching EVERY person.
public static class PersonPick
{
    public const int MinLength = 2;
    public const int Take = 15;
    public const int MaxLength = 100;

    // The picker's candidate set: not hidden, and visible in this portal — in the caller's
    // scope, or already on record against the caller's own company.
    public static IQueryable<Person> Candidates(
        AppDbContext db, StaffScope scope, Guid customerId, DateOnly today)
    {
        // Hidden people are filtered here, before the scope branch, so callers who see everything
        // still never get them.
        var people = db.Persons
            .AsNoTracking()
            .Where(p => !p.HiddenFromLists);
        if (scope.SeesAll)
            return people;

        // Kept as an unexecuted ID subquery, so the scope rule and the company-link test run as
        // one database query.
        var visible = StaffScopes.Persons(db, db.Persons, scope, today).Select(p => p.Id);
        // Someone already linked to this company stays pickable even outside the caller's staff
        // scope.
        return people.Where(p => visible.Contains(p.Id)
            || p.CompanyRoles.Any(r => r.CustomerId == customerId));
    }

    // The named find: an accent-folded infix match per word, with dates and years matched
    // against the date of birth — see PersonSearch.FindInAsync. Each hit says whether it is
    // already linked to this company, so the drawer can offer to reuse rather than create a
    // second link.
    public static async Task<(List<PersonPickHit> Hits, int Total)> FindAsync(
        AppDbContext db,
        StaffScope scope,
        Guid customerId,
        string? search,
        DateOnly today,
        CancellationToken ct = default)
    {
        // Trimming comes before the length checks, so padded input like " a " still counts as too
        // short.
        search = search?.Trim();
        if (search is null || search.Length < MinLength)
            return ([], 0);
        // Overlong input is cut to the first 100 characters rather than rejected, so the search
        // still runs.
        if (search.Length > MaxLength)
            search = search[..MaxLength];

        // Total counts every matching candidate, but only the first Take (15) hits come back.
        var (hits, total) = await PersonSearch.FindInAsync(
            Candidates(db, scope, customerId, today), search, Take, ct);

        // Which of those this company already employs, in one pass rather than a query per hit.
        var ids = hits.Select(h => h.Id).ToList();
        // An empty hit list gives an empty ID set, so no hit is marked as linked. Distinct drops
        // people with more than one role here.
        var linked = (await db.PersonCompanyRoles
                .AsNoTracking()
                .Where(r => r.CustomerId == customerId && ids.Contains(r.PersonId))
                .Select(r => r.PersonId)
                .Distinct()
                .ToListAsync(ct))
            .ToHashSet();

        // The hits keep the surname order from PersonSearch.
        return (hits
            .Select(h => new PersonPickHit(
                h.Id, h.Name, Detail(h.DateOfBirth, h.City), linked.Contains(h.Id), h.Deceased))
            .ToList(), total);
    }

    // " · "-joined second line: date of birth first, then the city. Either or both may be absent.
    public static string Detail(DateOnly? dateOfBirth, string? city) => string.Join(
        " · ",
        new[]
        {
            dateOfBirth?.ToString("d", System.Globalization.CultureInfo.CurrentCulture),
            city,
        }.Where(s => !string.IsNullOrWhiteSpace(s)));
}
