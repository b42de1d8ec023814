/*
 * Reads an anchor company's ownership picture from the database without change tracking and turns
 * it into data the editor works with. People ranks the current shareholders and founders of one
 * company and derives a holding name from the top-ranked person. LoadAsync collects the company
 * relations and certificate holdings that touch the anchor into a StructureDraft and builds a
 * graph from it. EdgeAsync reloads that graph to find one edge named by a reference string, and
 * the public ApplyAsync overload runs the fuller overload with transactionally set to true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
namespace CustomerPortal.Services.Companies;
public partial class StructureEditor
{
    private async Task<(List<(Guid id, string name, decimal? share, bool livePerson)> people, string company)> People(Guid companyId, CancellationToken ct)
    {
        // A role counts as current when it has no end date or ends today or later, so a role
        // ending today is still included.
        DateOnly today = this.Today();
        var rows = await db.PersonCompanyRoles.AsNoTracking()
            .Where(r => r.CustomerId == companyId
                && (r.EndDate == null || r.EndDate >= today)
                && (r.Role == CompanyRole.Shareholder || r.Role == CompanyRole.Founder))
            .Select(r => new { r.PersonId, r.Person!.DisplayName, r.Person!.NamePrefix, r.Person!.LastName, r.Role, r.SharePercent })
            .ToListAsync(ct);
        // Rows are grouped per person because one person can hold both roles. The share comes from
        // the first shareholder row, so a founder-only person gets null. Shareholders sort first,
        // then by larger share with null counted as 0, then by name ignoring case. For example,
        // shareholders A at 30 and B at 50 plus founder C order as B, A, C.
        var people = rows.GroupBy(static r => r.PersonId).Select(static g => (g.Key,
            name: g.First().DisplayName,
            share: g.Where(static r => r.Role == CompanyRole.Shareholder).Select(static r => r.SharePercent).FirstOrDefault(),
            isShareholder: g.Any(static r => r.Role == CompanyRole.Shareholder)))
            .OrderByDescending(static p => p.isShareholder).ThenByDescending(static p => p.share ?? 0).ThenBy(static p => p.name, StringComparer.CurrentCultureIgnoreCase).ToList();
        // An unknown company id yields an empty name rather than null.
        string company = await db.Customers.AsNoTracking().Where(c => c.Id == companyId).Select(static c => c.DisplayName).SingleOrDefaultAsync(ct) ?? "";
        // The name parts come from the top-ranked person's first row, and with no people both
        // parts are null.
        var ren = people.Count > 0 ? rows.First(r => r.PersonId == people[0].Key) : null;
        return (people, HoldingName(ren?.NamePrefix, ren?.LastName, company));
    }
    private async Task<StructureGraph?> LoadAsync(Guid anchorId, CancellationToken ct)
    {
        var rels = await db.CompanyRelations.AsNoTracking().Where(r => r.CompanyId == anchorId || r.RelatedCompanyId == anchorId).ToListAsync(ct);
        var certs = await db.CompanyCertificateHoldings.AsNoTracking().Where(h => h.CompanyId == anchorId || h.CertificateHolderId == anchorId).ToListAsync(ct);
        // An anchor with no relations and no certificate holdings has no graph, so callers get
        // null.
        if (rels.Count == 0 && certs.Count == 0) return null;
        HashSet<Guid> ids = new();
        foreach (var r in rels) { ids.Add(r.CompanyId); ids.Add(r.RelatedCompanyId); }
        foreach (var h in certs) { ids.Add(h.CompanyId); ids.Add(h.CertificateHolderId); }
        var map = await db.Customers.AsNoTracking().Where(c => ids.Contains(c.Id))
            .Select(c => new { c.Id, c.DisplayName, c.Kind, c.StructureKindOverride, c.ParticipationShare, c.CircularShareholding, c.RegistrationNumber, c.LegalFormCode, c.LegalFormText })
            .ToDictionaryAsync(c => c.Id, ct);
        List<Guid> holderOf = await db.PersonCompanyRoles.AsNoTracking()
            .Where(r => r.CustomerId == anchorId && (r.EndDate == null || r.EndDate >= this.Today()) && (r.Role == CompanyRole.Shareholder || r.Role == CompanyRole.Founder))
            .Select(static r => r.PersonId).ToListAsync(ct);
        StructureDraft draft = new();
        // Ids with no matching customer row get no node.
        foreach (var id in ids) if (map.TryGetValue(id, out var c)) draft.AddNode(new StructureNode { Id=id, Name=c.DisplayName, Kind=c.Kind, StructureKindOverride=c.StructureKindOverride, Participation=c.ParticipationShare, CircularShareholding=c.CircularShareholding, RegistrationNumber=c.RegistrationNumber, LegalFormCode=c.LegalFormCode, LegalFormText=c.LegalFormText });
        // Current shareholders and founders of the anchor become natural-person nodes, and their
        // names are fetched one at a time.
        foreach (Guid id in holderOf) draft.AddNode(new StructureNode { Id=id, Name=await personService.PersonNameAsync(id), Kind=StructureKind.Natural, PersonId=id });
        // A missing share percent becomes an edge weight of 0.
        foreach (var r in rels) draft.AddEdge(r.CompanyId, r.RelatedCompanyId, r.SharePercent.GetValueOrDefault());
        foreach (var h in certs) draft.AddEdge(h.CompanyId, h.CertificateHolderId, h.SharePercent.GetValueOrDefault());
        return draft.ToGraph();
    }
    public Task<Outcome> ApplyAsync(Guid anchorId, string op, string name, string regNo,
        decimal share, bool circ, StructureKind? kind, string source, LegalForm legalForm, string legalFormOther, CancellationToken ct)
        => ApplyAsync(anchorId, op, name, regNo, share, circ, kind, source, legalForm, legalFormOther, transactionally: true, ct);

    private async Task<StructureEdge?> EdgeAsync(string edgeRef, Guid anchorId, CancellationToken ct)
    {
        // A reference whose first two parts do not both hold values returns null before anything
        // is loaded, and the third part is ignored.
        if (StructureEdge.ParseRef(edgeRef) is not ({ } s, { } p, _)) return null;
        // Holds edges are never returned, and the first edge matching both source and person is
        // the one returned.
        var g = await LoadAsync(anchorId, ct); return g?.Edges.FirstOrDefault(e => e.Source == s && e.Person == p && e.Source is not EdgeSource.Holds);
    }
}
