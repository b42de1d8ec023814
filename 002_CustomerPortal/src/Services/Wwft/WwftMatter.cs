using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// A single row in a WWFT register export — one (customer × person) pair, already
/// joined with the candidate roles, so no per-person queries are needed downstream.
/// </summary>
public record WwftPersonRow(
    Guid CustomerId,
    Guid PersonId,
    string Name,
    DateOnly? DateOfBirth,
    string? Nationality,
    string? Country,
    List<CompanyRole> Roles,
    decimal? SharePercent = null);

/// <summary>
/// Register rows for linked people, grouped per customer and person.
/// </summary>
public static class WwftPeople
{
    /// <summary>
    /// Roles that make a person in-scope for the register.
    /// </summary>
    private static readonly CompanyRole[] Relevant =
    [
        CompanyRole.Owner,
        CompanyRole.Partner,
        CompanyRole.LimitedPartner,
        CompanyRole.Shareholder,
        CompanyRole.Director,
        CompanyRole.SupervisoryDirector,
        CompanyRole.AuthorisedSignatory,
        CompanyRole.Self,
        CompanyRole.Member,
        CompanyRole.CertificateHolder,
        CompanyRole.Beneficiary,
        CompanyRole.ActualControl,
        CompanyRole.VotingRights,
        CompanyRole.Founder,
        CompanyRole.Protector,
    ];

    /// <summary>
    /// Loads the bulk roster for a set of customers and expands it into one row per
    /// (customer × linked person), attaching all of that person's relevant roles.
    /// Done as a single read — avoids per-customer N+1.
    /// </summary>
    public static async Task<List<WwftPersonRow>> LoadAsync(
        AppDbContext db,
        IReadOnlyCollection<Guid> customerIds,
        CancellationToken ct = default)
    {
        // The cut-off day is taken in UTC, so around midnight it can differ from the local
        // calendar day.
        var today = DateOnly.FromDateTime(DateTime.UtcNow);

        // Only links active today are kept: date bounds are inclusive and a null bound is
        // open-ended. Self links ignore the end date, so they stay in even after it has passed.
        var people = await db.PersonCompanyRoles
            .Where(r => customerIds.Contains(r.CustomerId)
                        && Relevant.Contains(r.Role)
                        && (r.StartDate == null || r.StartDate <= today)
                        && (r.Role == CompanyRole.Self
                            || (r.EndDate == null || r.EndDate >= today)))
            .Join(db.Persons, r => r.PersonId, p => p.Id, (r, p) => new { r, p })
            .Select(x => new
            {
                x.r.CustomerId,
                x.r.PersonId,
                x.p.DisplayName,
                x.p.DateOfBirth,
                x.p.Nationality,
                Country = x.p.Country,
                x.r.Role,
                x.r.SharePercent,
            })
            .ToListAsync(ct);

        // Grouping runs in memory on the single result set. Person fields come from the same
        // Person on every row, so First() is enough. Max skips null shares and yields null only if
        // all are null. Example: Director (no share), Shareholder 25% and Shareholder 10% become
        // one row with Roles [Director, Shareholder] in enum order and SharePercent 25.
        return people
            .GroupBy(p => (p.CustomerId, p.PersonId))
            .Select(g => new WwftPersonRow(
                CustomerId: g.Key.CustomerId,
                PersonId: g.Key.PersonId,
                Name: g.First().DisplayName,
                DateOfBirth: g.First().DateOfBirth,
                Nationality: g.First().Nationality,
                Country: g.First().Country,
                Roles: g.Select(x => x.Role).Distinct().Order().ToList(),
                SharePercent: g.Max(x => x.SharePercent)))
            .OrderBy(p => p.Name)
            .ToList();
    }
}
