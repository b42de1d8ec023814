using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// The editor members that its callers use and that only the repeats StructureEditor.4, .7 and
/// .10 held (written there against another design), brought over to this design.
/// </summary>
public partial class StructureEditor
{
    /// <summary>The chart line <paramref name="edgeRef"/> of the structure around the company.</summary>
    private async Task<StructureEdge?> EdgeAsync(Guid anchorId, string edgeRef, CancellationToken ct)
    {
        if (StructureEdge.ParseRef(edgeRef) is null) return null;
        var graph = await LoadAsync(anchorId, ct);
        return graph?.Edges.FirstOrDefault(e => e.Ref == edgeRef);
    }

    /// <summary>
    /// The current shareholders of the company, largest first, and the name a holding above it
    /// would get.
    /// </summary>
    public async Task<(List<(Guid Id, string Name, decimal? Percent, bool Cap)> Owners, string? Prefill)> HoldingChoiceAsync(
        Guid companyId, CancellationToken ct = default)
    {
        var today = Today();
        var rows = await Db.PersonCompanyRoles.AsNoTracking()
            .Where(r => r.CustomerId == companyId
                && (r.EndDate == null || r.EndDate >= today)
                && (r.Role == CompanyRole.Shareholder || r.Role == CompanyRole.Founder))
            .Select(r => new { r.PersonId, r.Person!.DisplayName, r.Person!.NamePrefix, r.Person!.LastName, r.Role, r.SharePercent })
            .ToListAsync(ct);
        var people = rows.GroupBy(r => r.PersonId).Select(g => (Id: g.Key,
            Name: g.First().DisplayName,
            Percent: g.Where(r => r.Role == CompanyRole.Shareholder).Select(r => r.SharePercent).FirstOrDefault(),
            Cap: g.Any(r => r.Role == CompanyRole.Shareholder)))
            .OrderByDescending(p => p.Cap).ThenByDescending(p => p.Percent ?? 0)
            .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        var company = await Db.Customers.AsNoTracking().Where(c => c.Id == companyId)
            .Select(c => c.DisplayName).SingleOrDefaultAsync(ct) ?? "";
        var first = people.Count > 0 ? rows.First(r => r.PersonId == people[0].Id) : null;
        return (people, HoldingName(first?.NamePrefix, first?.LastName, company));
    }

    /// <summary>
    /// The chart centred on one person: the person, the companies they hold a current structural
    /// role in, and what <paramref name="graph"/> already shows of those companies. Null when the
    /// person does not exist.
    /// </summary>
    public async Task<StructureGraph?> PersonViewAsync(StructureGraph graph, Guid personId, CancellationToken ct = default)
    {
        var anchor = await Db.Persons.AsNoTracking().Where(p => p.Id == personId)
            .Select(p => new { p.Id, p.DisplayName }).SingleOrDefaultAsync(ct);
        if (anchor is null) return null;

        var key = StructureKeys.Person(personId);
        var today = Today();
        var structural = StructureRoles.All.ToList();
        var held = await Db.PersonCompanyRoles.AsNoTracking()
            .Where(r => r.PersonId == personId && structural.Contains(r.Role) && (r.EndDate == null || r.EndDate >= today))
            .Select(r => new
            {
                r.Id, r.CustomerId, r.Role, r.SharePercent,
                Name = r.Customer.DisplayName,
                Kind = r.Customer.StructureKind,
                Form = r.Customer.Profile != null ? r.Customer.Profile.LegalForm : LegalForm.Unknown,
                Kvk = r.Customer.Profile != null ? r.Customer.Profile.KvkNumber : null
            })
            .ToListAsync(ct);

        var nodes = new List<StructureNode> { new(key, true, false, anchor.DisplayName, LegalForm.Unknown, StructureKind.Auto, anchor.Id) };
        var edges = new List<StructureEdge>();
        foreach (var company in held.GroupBy(r => r.CustomerId))
        {
            var companyKey = StructureKeys.Company(company.Key);
            var first = company.First();
            nodes.Add(graph.Find(companyKey)
                ?? new StructureNode(companyKey, false, false, first.Name, first.Form,
                    CompanyStructure.Derive(first.Kind, false, false, first.Name, first.Form), company.Key, first.Kvk));
            edges.AddRange(company.Select(r => new StructureEdge(key, companyKey, r.Role, r.SharePercent, EdgeSource.PersonRole, r.Id)));
        }

        // What the companies drawn own a share of.
        foreach (var edge in graph.Edges.Where(e => e.Role is CompanyRole.Founder or CompanyRole.Shareholder
                     && nodes.Any(n => n.Key == e.From)))
            if (graph.Find(edge.To) is { } target)
            {
                if (nodes.All(n => n.Key != target.Key)) nodes.Add(target);
                edges.Add(edge);
            }

        return new StructureGraph { Anchor = key, Nodes = nodes, Edges = edges, Started = true };
    }

    /// <summary>What the box under <paramref name="key"/> is as the holder in a rule check; null when it names nothing.</summary>
    private async Task<RuleHolder?> RuleHolderAsync(string key, StructureDraft draft, CancellationToken ct)
    {
        switch (StructureKeys.Parse(key))
        {
            case ('c', var id, _):
                return await Db.Customers.AsNoTracking().Where(c => c.Id == id)
                    .Select(c => new RuleHolder(false, c.Profile != null ? c.Profile.LegalForm : LegalForm.Unknown, c.DisplayName))
                    .SingleOrDefaultAsync(ct);
            case ('p', var id, _):
                var name = await Db.Persons.AsNoTracking().Where(p => p.Id == id).Select(p => p.DisplayName).SingleOrDefaultAsync(ct);
                return RuleHolder.Person(name ?? "");
            case ('d', _, var boxKey):
                var box = draft.Boxes.FirstOrDefault(b => b.Key == boxKey);
                if (box is null) return null;
                return box.IsPerson ? RuleHolder.Person(L[box.Label].Value) : new RuleHolder(false, box.Form, L[box.Label].Value);
            default:
                return null;
        }
    }

    /// <summary>
    /// Removes the chart line <paramref name="edgeRef"/> by undoing the record it stands for.
    /// </summary>
    public async Task<Outcome> UnlinkAsync(Guid anchorId, string edgeRef, CancellationToken ct = default)
    {
        var edge = await EdgeAsync(anchorId, edgeRef, ct);
        if (edge == null) return Outcome.Error(L["This line no longer exists."]);

        switch (edge.Source)
        {
            case EdgeSource.Parent:
            {
                // A company said to be wholly owned goes back to being its own group; if it still
                // has a shareholder, the largest one takes it into its group instead.
                var move = await Groups.MoveAsync(edge.RecordId, null, null, ct);
                if (!move.Ok) return Outcome.Error(move.Message);
                var relation = await Db.CompanyRelations
                    .Where(r => r.CustomerId == edge.RecordId && r.Role == CompanyRole.Shareholder)
                    .OrderByDescending(r => r.SharePercent)
                    .FirstOrDefaultAsync(ct);
                if (relation != null)
                {
                    Db.CompanyRelations.Remove(relation);
                    await Db.SaveChangesAsync(ct);
                    // If this second move fails the relation is put back and its message is returned.
                    var second = await Groups.MoveAsync(edge.RecordId, relation.HolderCustomerId, relation.SharePercent, ct);
                    if (!second.Ok)
                    {
                        Db.CompanyRelations.Add(relation);
                        await Db.SaveChangesAsync(CancellationToken.None);
                        return Outcome.Error(second.Message);
                    }
                }
                return new Outcome(true, move.Message);
            }
            case EdgeSource.ParentDirector:
            {
                var company = await Db.Customers.SingleAsync(c => c.Id == edge.RecordId, ct);
                company.ParentIsDirector = false;
                AuditRelation(company, await Db.Customers.SingleAsync(c => c.Id == company.ParentCustomerId, ct),
                    CompanyRole.Director, null, null, "removed");
                await Db.SaveChangesAsync(ct);
                return new Outcome(true, L["Line removed."]);
            }
            case EdgeSource.Certificate:
                await Groups.RemoveCertificateHolderAsync(StructureKeys.Parse(edge.To)!.Value.id, StructureKeys.Parse(edge.From)!.Value.id, ct);
                return new Outcome(true, L["Line removed."]);
            case EdgeSource.PersonRole:
                await Persons.RemoveRoleAsync(edge.RecordId, ct);
                return new Outcome(true, L["Line removed."]);
            case EdgeSource.Relation:
            {
                var relation = await Db.CompanyRelations.Include(r => r.Customer).Include(r => r.Holder)
                    .SingleAsync(r => r.Id == edge.RecordId, ct);
                Db.CompanyRelations.Remove(relation);
                AuditRelation(relation.Customer, relation.Holder, relation.Role, relation.SharePercent, null, "removed");
                await Db.SaveChangesAsync(ct);
                return new Outcome(true, L["Line removed."]);
            }
            default:
            {
                var company = await Db.Customers.SingleAsync(c => c.Id == anchorId, ct);
                var draft = StructureDraft.Read(company.StructureDraft);
                draft.Links.RemoveAt(edge.Index);
                company.StructureDraft = draft.Write();
                await Db.SaveChangesAsync(ct);
                return new Outcome(true, L["Line removed."]);
            }
        }
    }
}
