using CustomerPortal.Data;
using CustomerPortal.Services.Lists;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Persons;

public sealed record PersonHit(
    Guid Id,
    string Name,
    DateOnly? DateOfBirth,
    string? City,
    bool Deceased);

// Finds people by name, ordered by surname, first name and date of birth. Used by the merge
// tool; stateless and side-effect free. Every word of the search must match:
//
//  1. A full date: exact date of birth.
//  2. A bare four-digit year: born in that year.
//  3. Anything else: an accent-folded infix match on the display name, call name or city.
//
public static class PersonSearch
{
    public const int Take = 20;

    // Day-first, plus ISO.
    private static readonly string[] DateFormats = ["d-M-yyyy", "d/M/yyyy", "d.M.yyyy", "yyyy-M-d"];

    public static async Task<(List<PersonHit> Hits, int Total)> FindAsync(
        AppDbContext db,
        string? search,
        IReadOnlyCollection<Guid>? exclude = null,
        CancellationToken ct = default)
    {
        // Unlike PersonPick, there is no minimum length, so a single letter searches every person.
        if (string.IsNullOrWhiteSpace(search))
            return ([], 0);

        IQueryable<Person> people = db.Persons.AsNoTracking();
        // Exclusion happens before matching, so excluded people count neither as hits nor in the
        // total.
        if (exclude is { Count: > 0 })
            people = people.Where(p => !exclude.Contains(p.Id));

        return await FindInAsync(people, search, Take, ct);
    }

    // The matching and ordering, over any people query — so PersonPick reuses exactly this and
    // differs only in which people it offers (see its own notes).
    public static async Task<(List<PersonHit> Hits, int Total)> FindInAsync(
        IQueryable<Person> people,
        string search,
        int take,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(search))
            return ([], 0);

        // Up to six tokens — more than six names is not a name.
        foreach (var token in search.Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Take(6))
        {
            // InvariantCulture parsing makes "3/4/1950" always mean 3 April 1950, whatever the
            // server culture.
            if (DateOnly.TryParseExact(token, DateFormats, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var date))
            {
                // Each token narrows the query further, so all tokens must match: "Jansen 1950"
                // finds only Jansens born in 1950.
                people = people.Where(p => p.DateOfBirth == date);
                continue;
            }

            // Four digits outside 1880–2200 skip this branch and become a name match, so "1234"
            // searches names, not years.
            if (token.Length == 4 && int.TryParse(token,
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var year)
                && year is >= 1880 and <= 2200)
            {
                // A bare year matches anyone born in it.
                var from = new DateOnly(year, 1, 1);
                // A person with no date of birth fails both bounds, so year tokens never match
                // them.
                var to = new DateOnly(year, 12, 31);
                people = people.Where(p => p.DateOfBirth >= from && p.DateOfBirth <= to);
                continue;
            }

            // The folded column is matched with backslash as the escape character, which the
            // pattern from ListSearch must follow.
            var like = ListSearch.Pattern(token);
            people = people.Where(p =>
                EF.Functions.Like(AppDbContext.Fold(p.DisplayName), like, @"\") ||
                (p.CallName != null && EF.Functions.Like(AppDbContext.Fold(p.CallName), like, @"\")) ||
                (p.City != null && EF.Functions.Like(AppDbContext.Fold(p.City), like, @"\")));
        }

        // The count runs on the full filtered query, before Take, so callers can show "15 of 240".
        var total = await people.CountAsync(ct);

        // Ordering by folded names keeps accented surnames next to their plain forms. Date of
        // birth breaks ties between same-named people.
        var hits = await people
            .OrderBy(p => AppDbContext.Fold(p.LastName))
            .ThenBy(p => AppDbContext.Fold(p.FirstName))
            .ThenBy(p => p.DateOfBirth)
            .Take(take)
            .Select(p => new PersonHit(p.Id, p.DisplayName, p.DateOfBirth, p.City, p.DateOfDeath != null))
            .ToListAsync(ct);

        return (hits, total);
    }
}
