using CustomerPortal.Data;
using CustomerPortal.Services.Lists;
using CustomerPortal.Services.Persons;
using CustomerPortal.Services.Wwft;
using Microsoft.EntityFrameworkCore;
using System.Collections;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Companies;

public partial class StructureBoxes
{
    /// <summary>
    /// The Remove preview: what ends when the box leaves the structure. Null when the box is gone
    /// or is the structure's anchor.
    /// </summary>
    public async Task<RemovalPlan?> RemovalPlanAsync(Guid anchorId, string key, CancellationToken ct = default)
    {
        // The anchor itself can never be removed, and a key no longer in the drawing gives no
        // plan.
        if (await editor.LoadAsync(anchorId, ct) is not { } graph || graph.Find(key) is not { } node
            || key == graph.Anchor) return null;
        if (node.IsDraft)
            // Nothing was ever stored for a draft: its unsaved lines leave with it.
            return new RemovalPlan(key, node.Name, node.IsPerson, true, false,
                graph.Edges.Where(e => e.From == key || e.To == key)
                    .Select(e => $"{Name(e.From, graph)} → {Name(e.To, graph)}: {L[StructureRoles.Name(e.Role,
                        graph.Find(e.To)?.Form ?? LegalForm.Unknown)]}" + (e.Percent is { } share
                        ? " " + CompanyGroups.FormatShare(share) : "")).ToList(), []);
        // A person's plan lists roles per company, read from the stored roles rather than the
        // drawn edges, so every role the person has at those companies is shown.
        if (node.IsPerson)
        {
            // A person's links to the companies in this structure end; each company lists the
            // roles that go.
            var companies = graph.Edges.Where(e => e.Source == EdgeSource.PersonRole && e.From == key)
                .Select(e => StructureKeys.Parse(e.To)!.Value.Item2).Distinct().ToList();
            var companyNames = await db.PersonCompanyRoles.AsNoTracking()
                .Where(r => r.PersonId == node.Id && companies.Contains(r.CustomerId))
                .Select(r => new { r.CustomerId, r.Customer.DisplayName, r.Role, r.SharePercent }).ToListAsync(ct);
            return new RemovalPlan(key, node.Name, true, false, false, companyNames
                .GroupBy(r => (r.CustomerId, r.DisplayName))
                .OrderBy(g => g.Key.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .Select(g => g.Key.DisplayName + ": " + string.Join(", ", g.OrderBy(r => r.Role)
                    .Select(r => L[StructureRoles.Name(r.Role, graph.Find(StructureKeys.Company(r.CustomerId))?.Form ?? LegalForm.Unknown)]
                        + (r.SharePercent is { } share ? " " + CompanyGroups.FormatShare(share) : ""))))
                .ToList(), []);
        }

        // A company's links into the rest of the structure end, and the companies only reachable
        // through it leave too.
        var stay = Staying(graph, key);
        // Only edges to boxes that stay connected are listed; edges to boxes that leave too are
        // not, since those leave with them.
        var left = graph.Edges.Where(e => (e.From == key && stay.Contains(e.To))
            || (e.To == key && stay.Contains(e.From))).Select(e =>
            $"{Name(e.From, graph)} → {Name(e.To, graph)}: {L[StructureRoles.Name(e.Role,
                graph.Find(e.To)?.Form ?? LegalForm.Unknown)]}" + (e.Percent is { } share
                ? " " + CompanyGroups.FormatShare(share) : "")).ToList();
        // Companies cut off from the anchor by this removal, by name.
        var left2 = graph.Nodes.Where(n => !n.IsPerson && n.Key != key && !stay.Contains(n.Key))
            .Select(n => n.Name).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
        // Single throws if the company row is gone; the plan's client flag is anything but
        // structure-only.
        var kind = await db.Customers.AsNoTracking().Where(c => c.Id == node.Id)
            .Select(c => c.Status).SingleAsync(ct);
        return new RemovalPlan(key, node.Name, false, false, kind != CustomerStatus.StructureOnly, left, left2);

        static string Name(string boxKey, StructureGraph structure) => structure.Find(boxKey)?.Name ?? "?";
    }

    // The structure page's Remove button. A draft box just goes; a person's links to this
    // structure end; a company's links to the rest of the structure end in one transaction, and
    // a client stays a client.
    public async Task<StructureEditor.Outcome> RemoveAsync(Guid anchorId, string key, CancellationToken ct = default)
    {
        var plan = await RemovalPlanAsync(anchorId, key, ct);
        if (plan is null) return StructureEditor.Outcome.Error(L["This box no longer exists."]);
        var anchorName = await db.Customers.AsNoTracking().Where(c => c.Id == anchorId)
            .Select(c => c.DisplayName).SingleAsync(ct);

        if (plan.IsDraft)
        {
            var outcome = await editor.RemoveBoxAsync(anchorId, key, ct);
            audit.Add("group.box_removed", anchorId, "Customer", anchorId.ToString(),
                new { Structure = anchorName, Box = plan.Name, Lines = plan.Lines });
            await db.SaveChangesAsync(ct);
            return outcome;
        }

        // Keys here already passed RemovalPlanAsync, so Parse is not null.
        var subject = StructureKeys.Parse(key)!.Value.Item2;
        if (plan.IsPerson)
        {
            // Only this structure's links end: the person and their other links stay.
            var graph = await editor.LoadAsync(anchorId, ct);
            // The graph is loaded again, as the plan holds only text; it is not null because the
            // plan was just built from it.
            var companies = graph!.Edges.Where(e => e.From == key && e.Source == EdgeSource.PersonRole)
                .Select(e => StructureKeys.Parse(e.To)!.Value.Item2).Distinct().ToList();
            foreach (var company in companies)
            {
                var result = await editor.UnlinkPersonAsync(anchorId, subject, company, ct);
                // The first failing unlink stops the rest; unlinks already done for earlier
                // companies stay.
                if (result is { Ok: false }) return result;
            }

            await editor.ForgetPlaceAsync(anchorId, key, ct);
            return new StructureEditor.Outcome(true,
                L["{0} is no longer in this structure. The person stays, with their links to other companies.", plan.Name], null);
        }

        await using (var transaction = await db.Database.BeginTransactionAsync(ct))
        {
            // One link ends per pass and the structure is re-read, since each unlink saves and can
            // change what stays connected; 100 passes bound the loop if links never run out.
            for (var iterations = 0; iterations < 100; iterations++)
            {
                // Each unlink saves, so re-read the structure after each.
                var graph = await editor.LoadAsync(anchorId, ct);
                if (graph?.Find(key) is null) break; // the box is gone
                var stay = Staying(graph, key);
                var link = graph.Edges.FirstOrDefault(e => (e.From == key && stay.Contains(e.To))
                    || (e.To == key && stay.Contains(e.From)));
                if (link is null) break;
                var result = await editor.UnlinkAsync(anchorId, link.Ref, ct);
                if (result is { Ok: false })
                {
                    // Rolling back undoes the unlinks already saved in this transaction, and
                    // clearing the tracker drops pending entities so a later save does not write
                    // them.
                    await transaction.RollbackAsync(ct); // back to the start
                    db.ChangeTracker.Clear(); // undo the not-saved changes
                    return result;
                }
            }

            audit.Add("group.company_removed", subject, "Customer", subject.ToString(),
                new
                {
                    Company = plan.Name, Structure = anchorName, Place = anchorId, plan.Lines, plan.LeaveToo,
                    Clients = plan.IsClient ? "Yes (kept)" : "No (structure only)",
                });
            // The audit entry is saved inside the transaction, so it commits only with the
            // unlinks.
            await db.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);
        }
        // Layout places left empty by the removal go.
        await editor.PruneLayoutAsync(anchorId, ct);
        var message = plan.IsClient
            ? L["{0} is no longer in this structure. It stays a client, with its license, SharePoint folder and documents.", plan.Name].Value
            : L["{0} is no longer in this structure.", plan.Name].Value;
        // The key comes back when the company may now be deleted outright.
        var plan2 = await PurgePlanAsync(subject, ct);
        return new StructureEditor.Outcome(true, message, plan2 is not null ? key : null);
    }

    /// <summary>
    /// What deleting a structure-only company outright would take away: its persons' roles. Null
    /// when it is a client, is still linked anywhere or has files.
    /// </summary>
    public async Task<PurgePlan?> PurgePlanAsync(Guid companyId, CancellationToken ct = default)
    {
        var company = await db.Customers.AsNoTracking().Where(c => c.Id == companyId)
            .Select(c => new { c.Id, c.DisplayName, c.Status, c.ParentCustomerId, c.SharePointFolderItemId,
                Users = c.Users.Count + c.Memberships.Count }).SingleOrDefaultAsync(ct);
        // A company qualifies only when structure-only, with no parent, folder, users or
        // memberships, no child companies, relations, certificate holdings, uploads, document
        // requests or bulk intakes; any one of these gives null.
        if (company is not { Status: CustomerStatus.StructureOnly, ParentCustomerId: null, SharePointFolderItemId: null }
            || company.Users > 0
            || await db.Customers.AnyAsync(x => x.ParentCustomerId == companyId, ct)
            || await db.CompanyRelations.AnyAsync(r => r.CustomerId == companyId || r.HolderCustomerId == companyId, ct)
            || await db.CompanyCertificateHoldings.AnyAsync(h => h.StakCustomerId == companyId || h.HolderCustomerId == companyId, ct)
            || await db.Uploads.AnyAsync(u => u.CustomerId == companyId, ct)
            || await db.DocumentRequests.AnyAsync(r => r.CustomerId == companyId, ct)
            || await db.BulkIntakes.AnyAsync(b => b.CustomerId == companyId, ct))
            return null;
        var roles = await db.PersonCompanyRoles.AsNoTracking().Where(r => r.CustomerId == companyId)
            .Select(r => new { r.Person.DisplayName, r.Role }).ToListAsync(ct);
        return new PurgePlan(company.Id, company.DisplayName, roles
            .OrderBy(r => r.DisplayName, StringComparer.CurrentCultureIgnoreCase).ThenBy(r => r.Role)
            .Select(r => r.DisplayName + ": " + L[LegalFormRoles.Name(r.Role, LegalForm.Unknown)].Value)
            .ToList());
    }

    /// <summary>Deletes a structure-only company nothing else uses; its persons stay, their roles there go.</summary>
    public async Task<StructureEditor.Outcome> PurgeAsync(Guid anchorId, Guid companyId, CancellationToken ct = default)
    {
        // The anchor can never be purged, even when it otherwise qualifies.
        if (companyId == anchorId || await PurgePlanAsync(companyId, ct) is not { } plan)
            return StructureEditor.Outcome.Error(L["This company cannot be deleted: it is a client, is still linked, or has files. It stays."]);
        var roleIds = await db.PersonCompanyRoles.Where(r => r.CustomerId == companyId)
            .Select(r => r.Id).ToListAsync(ct);
        // Each role goes through the person service one by one before the company is deleted, so
        // the persons keep existing without those roles.
        foreach (var roleId in roleIds)
            await persons.RemoveRoleAsync(roleId, ct);
        var anchorName = await db.Customers.AsNoTracking().Where(c => c.Id == anchorId)
            .Select(c => c.DisplayName).SingleOrDefaultAsync(ct);
        audit.Add("group.company_deleted", companyId, "Customer", companyId.ToString(),
            new { Company = plan.Name, Structure = anchorName, plan.Roles });
        await removal.DeleteAsync(companyId, ct);
        return new StructureEditor.Outcome(true, L["{0} is deleted. The persons stay.", plan.Name], null);
    }

    /// <summary>The boxes still connected to the anchor once the removed box is gone.</summary>
    private static HashSet<string> Staying(StructureGraph graph, string removed)
    {
        // Persons are left out, so a company linked to the anchor only through a person counts as
        // cut off.
        var boxes = graph.Nodes.Where(n => !n.IsPerson && n.Key != removed).Select(n => n.Key).ToHashSet();
        var links = graph.Edges.Where(e => boxes.Contains(e.From) && boxes.Contains(e.To))
            .SelectMany(e => new[] { (From: e.From, To: e.To), (From: e.To, To: e.From) }).ToLookup(x => x.From, x => x.To);
        var stay = new HashSet<string> { graph.Anchor };
        var queue = new Queue<string>([graph.Anchor]);
        while (queue.TryDequeue(out var id)) foreach (var next in links[id]) if (stay.Add(next)) queue.Enqueue(next);
        return stay;
    }
}
