/*
 * Removes a person's roles in one company and checks whether a new holding would create an
 * ownership cycle. UnlinkPersonAsync first confirms that the person, the company and the company's
 * node in the anchor's structure all exist. It then removes each role through Persons, logs what
 * was removed and saves once. WouldLoopAsync merges parent links, company relations and
 * certificate holdings into a single holder-to-held lookup. It then hands that lookup to
 * StructureChecks.WouldLoop.
 */
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// Edits the shareholding structure.
/// </summary>
public partial class StructureEditor
{
    public async Task<Outcome> UnlinkPersonAsync(Guid anchorId, Guid personId, Guid companyId, CancellationToken ct = default)
    {
        var person = await Db.Persons.AsNoTracking().Where(p => p.Id == personId).Select(p => p.DisplayName)
            .SingleOrDefaultAsync(ct);
        var company = await Db.Customers.AsNoTracking().Where(c => c.Id == companyId).Select(c => c.DisplayName)
            .SingleOrDefaultAsync(ct);
        var graph = await LoadAsync(anchorId, ct);
        // The same message is returned whether the person, the company or the company's node in
        // the structure is missing, so a caller can't tell which check failed.
        if (person == null || company == null || graph?.Find(StructureKeys.Company(companyId)) == null)
            return Outcome.Error(L["This person is no longer linked to this company."]);

        var roles = await Db.PersonCompanyRoles.AsNoTracking()
            .Where(r => r.PersonId == personId && r.CustomerId == companyId)
            .Select(r => new { r.Id, r.Role, r.SharePercent })
            .ToListAsync(ct);
        // Roles are read without tracking, so this list keeps each role and share for the log
        // entry after the roles are removed.
        if (roles.Count == 0)
            return Outcome.Error(L["This person is no longer linked to this company."]);
        foreach (var r in roles)
            await Persons.RemoveRoleAsync(r.Id, ct);
        Log.Add("group.person_unlinked", companyId, "Customer", companyId.ToString(),
            new { CompanyName = company, PersonName = person, PersonId = personId,
                Roles = roles.Select(r => new { Role = r.Role.ToString(), Share = Plain(r.SharePercent) }).ToList() });
        await Db.SaveChangesAsync(ct);
        return new Outcome(true, L["{0} is no longer linked to {1}. The person and their other links stay.", person, company]);
    }

    /// <summary>True when giving <paramref name="holderId"/> its stake in <paramref name="companyId"/>
    /// would close a cycle.</summary>
    public static async Task<bool> WouldLoopAsync(AppDbContext db, Guid holderId, Guid companyId, CancellationToken ct)
    {
        // A company holding a stake in itself is a cycle of length one, so this case needs no
        // query.
        if (holderId == companyId) return true;
        var edges = (await db.Customers.AsNoTracking().Where(c => c.ParentCustomerId != null)
                .Select(c => new { Above = c.ParentCustomerId!.Value, Below = c.Id }).ToListAsync(ct))
            .Select(x => (x.Above, x.Below));
        var rels = (await db.CompanyRelations.AsNoTracking()
                .Select(r => new { r.HolderCustomerId, r.CustomerId }).ToListAsync(ct))
            .Select(x => (x.HolderCustomerId, x.CustomerId));
        var stak = (await db.CompanyCertificateHoldings.AsNoTracking()
                .Select(h => new { h.HolderCustomerId, h.StakCustomerId }).ToListAsync(ct))
            .Select(x => (x.HolderCustomerId, x.StakCustomerId));
        // Item1 is the parent or holder and Item2 the company below it. For example, parent A of B
        // plus a relation where A holds C gives below[A] = {B, C}. An id with no entry yields an
        // empty sequence.
        var below = edges.Concat(rels).Concat(stak).ToLookup(x => x.Item1, x => x.Item2);
        return StructureChecks.WouldLoop(holderId, companyId, id => below[id]);
    }
}
