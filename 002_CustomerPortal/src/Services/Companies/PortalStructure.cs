using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// One node of the portal's ownership structure: a company or person, the share it holds (null at the
/// top of the tree), whether it is the customer the user is on, whether the user may open it, and the
/// nodes below it.
/// </summary>
public sealed record PortalStructureNode(Guid Id, string Name, decimal? Share, bool IsCurrent, bool MayOpen, List<PortalStructureNode> Below);

/// <summary>
/// The structure tab's ownership tree.
/// </summary>
public class PortalStructure(AppDbContext db, TimeProvider clock)
{
    /// <summary>
    /// Links with one of these roles count as ownership for the structure.
    /// </summary>
    public static readonly CompanyRole[] ViewerRoles = [CompanyRole.Owner, CompanyRole.Shareholder, CompanyRole.Director, CompanyRole.Partner, CompanyRole.LimitedPartner];

    /// <summary>
    /// The tree stops gathering companies at this count.
    /// </summary>
    private const int MaxCompanies = 64;

    /// <summary>
    /// The ownership tree around <paramref name="customerId"/>: every company linked to it by
    /// ownership (up to <see cref="MaxCompanies"/>), with the persons holding them at the top.
    /// The user may open the companies in <paramref name="userCompanies"/>.
    /// </summary>
    public async Task<List<PortalStructureNode>> ForAsync(Guid customerId, Guid userId, IReadOnlyCollection<Guid> userCompanies,
        CancellationToken ct = default)
    {
        var today = DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);
        var links = (await db.Customers.AsNoTracking().Where(c => c.ParentCustomerId != null)
                .Select(c => new Link(c.ParentCustomerId!.Value, c.Id, c.ParentSharePercent)).ToListAsync(ct))
            .Concat(await db.CompanyRelations.AsNoTracking().Where(r => ViewerRoles.Contains(r.Role))
                .Select(r => new Link(r.HolderCustomerId, r.CustomerId, r.SharePercent)).ToListAsync(ct))
            .ToList();

        // The companies reached from the customer along ownership, either way.
        var companies = new HashSet<Guid> { customerId };
        var queue = new Queue<Guid>([customerId]);
        while (queue.TryDequeue(out var id) && companies.Count < MaxCompanies)
            foreach (var next in links.Where(l => l.Owner == id).Select(l => l.Owned)
                         .Concat(links.Where(l => l.Owned == id).Select(l => l.Owner)))
                if (companies.Count < MaxCompanies && companies.Add(next)) queue.Enqueue(next);
        links = links.Where(l => companies.Contains(l.Owner) && companies.Contains(l.Owned)).ToList();

        var names = await db.Customers.AsNoTracking().Where(c => companies.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.DisplayName, ct);
        var persons = await db.PersonCompanyRoles.AsNoTracking()
            .Where(r => companies.Contains(r.CustomerId) && ViewerRoles.Contains(r.Role) && (r.EndDate == null || r.EndDate >= today))
            .Select(r => new { r.PersonId, r.Person.DisplayName, r.CustomerId, r.SharePercent }).ToListAsync(ct);

        // Every company shown; the guard against an ownership cycle goes along the path from the top.
        var seen = new HashSet<Guid>();
        PortalStructureNode Company(Guid id, decimal? share, Guid[] above)
        {
            seen.Add(id);
            var below = !above.Contains(id)
                ? links.Where(l => l.Owner == id).DistinctBy(l => l.Owned)
                    .Select(l => Company(l.Owned, l.Share, [.. above, id])).OrderBy(n => n.Name, StringComparer.CurrentCultureIgnoreCase).ToList()
                : [];
            return new PortalStructureNode(id, names.GetValueOrDefault(id, ""), share, id == customerId, userCompanies.Contains(id), below);
        }

        var tops = companies.Where(id => names.ContainsKey(id) && links.All(l => l.Owned != id)).ToList();
        var tree = persons.GroupBy(p => p.PersonId)
            .Select(g => new PortalStructureNode(g.Key, g.First().DisplayName, null, false, false,
                g.Where(r => tops.Contains(r.CustomerId)).GroupBy(r => r.CustomerId).Select(c => Company(c.Key, c.Max(r => r.SharePercent), [])).ToList()))
            .Where(n => n.Below.Count > 0).ToList();
        tree.AddRange(tops.Where(id => !seen.Contains(id)).Select(id => Company(id, null, [])));
        return tree.OrderBy(n => n.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// One owner-to-owned edge; a null share means no percentage is known.
    /// </summary>
    private sealed record Link(Guid Owner, Guid Owned, decimal? Share);
}
