using CustomerPortal.Data;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// The rule surface of the structure editor: the graph the editor draws for a user, and what a card
/// dropped onto a position in that graph is worth.
///
/// Every read here selects narrow projections rather than the tracked entity, so editing one node
/// cannot pull another user's data into the change tracker.
/// </summary>
public partial class StructureEditor(
    CustomerPortalDbContext db,
    TimeProvider time,
    IStringLocalizer<StructureEditorHints> hints,
    IDataProtectionProvider keys,
    IConfiguration config)
{
    /// <summary>
    /// The user's own structure: the user's card, the companies they hold a structural role in, and
    /// what the given graph already shows of those companies.
    ///
    /// Only roles that have not ended by today are read.
    /// </summary>
    public async Task<StructureGraph?> Build(Guid personId, StructureGraph graph, CancellationToken ct)
    {
        var anchor = await db.Persons.AsNoTracking()
            .Where(p => p.Id == personId)
            .Select(p => new { p.Id, p.DisplayName })
            .SingleOrDefaultAsync(ct);
        // Null means the person does not exist; an empty chart would hide that.
        if (anchor is null) return null;

        var key = StructureKeys.Person(personId);
        // Read once so every role in this call is judged against the same day.
        var today = Today();

        // Every role a boss, an owner or a shareholder is recorded with - the ones that draw the
        // structure chart.
        var structural = StructureRoles.All.ToList();

        // The authority the user holds over a company: roles that never draw the chart say who works
        // there, not whose structure it is.
        var held = await db.PersonCompanyRoles.AsNoTracking()
            .Where(r => r.PersonId == personId
                        && structural.Contains(r.Role)
                        && (r.EndDate == null || r.EndDate >= today))
            .Select(r => new
            {
                r.Id,
                r.CustomerId,
                r.Role,
                r.SharePercent,
                Name = r.Customer.DisplayName,
                Kind = r.Customer.StructureKind,
                Form = r.Customer.Profile != null ? r.Customer.Profile.LegalForm : LegalForm.Unknown,
                Kvk = r.Customer.Profile != null ? r.Customer.Profile.KvkNumber : null
            })
            .ToListAsync(ct);

        var nodes = new List<StructureNode>
        {
            new(key, true, false, anchor.DisplayName, LegalForm.Unknown, StructureKind.Auto, anchor.Id)
        };
        var edges = new List<StructureEdge>();

        // One node per company however many roles the user holds there, but one edge per role, so
        // an owner who is also a boss gets two edges to the same card.
        foreach (var company in held.GroupBy(r => r.CustomerId))
        {
            var companyKey = StructureKeys.Company(company.Key);
            // Name, form and kind come from the company, so any row of the group gives the same
            // values.
            var first = company.First();
            // A node the incoming graph already holds wins over a fresh one, so its saved shape
            // and kind are kept rather than re-derived.
            nodes.Add(graph.Find(companyKey)
                ?? new StructureNode(companyKey, false, false, first.Name, first.Form,
                    CompanyStructure.Derive(first.Kind, anchorIsPerson: false, hasParent: false,
                        first.Name, first.Form), company.Key, first.Kvk));
            edges.AddRange(company.Select(r => new StructureEdge(key, companyKey, r.Role, r.SharePercent)));
        }

        // Everything the companies involved were founded from or own a share of.
        foreach (var edge in graph.Edges.Where(e => e.Role is CompanyRole.Founder or CompanyRole.Shareholder))
        {
            // An edge whose target the incoming graph cannot find is dropped along with its node.
            var target = graph.Find(edge.To);
            if (target is not null)
            {
                // A target already drawn as the user's own company is kept once; only its edge is
                // added again.
                if (nodes.All(n => n.Key != target.Key)) nodes.Add(target);
                edges.Add(edge);
            }
        }

        // The saved ownership of whatever is already showing, so a shareholder the user has no
        // authority to claim still has the companies it owns a share of drawn at their own card.
        nodes.AddRange(graph.Nodes.Where(n => n.Key != key && nodes.All(m => m.Key != n.Key)));

        return new StructureGraph { Anchor = key, Nodes = nodes, Edges = edges, Started = true };
    }

    /// <summary>
    /// What dropping a card onto <paramref name="key"/> is worth, read against the draft and the
    /// company beneath it - or null when the key names nothing that can be found.
    /// </summary>
    public async Task<RuleHolder?> RuleSourceAt(
        string key, StructureDraft draft, CancellationToken ct)
    {
        var parsed = StructureKeys.Parse(key);
        if (parsed is null) return null;

        if (parsed.Value.Kind == 'c')
        {
            var id = parsed.Value.Id;
            return await db.Customers.AsNoTracking().Where(c => c.Id == id)
                .Select(c => new RuleHolder(false,
                    c.Profile != null ? c.Profile.LegalForm : LegalForm.Unknown, c.DisplayName))
                .SingleOrDefaultAsync(ct);
        }

        if (parsed.Value.Kind == 'p')
        {
            var id = parsed.Value.Id;
            var name = await db.Persons.AsNoTracking().Where(p => p.Id == id)
                .Select(p => p.DisplayName).SingleOrDefaultAsync(ct);
            // A person id that matches no row still yields a holder, with an empty name, rather
            // than null.
            return RuleHolder.Person(name ?? "");
        }

        // Only draft keys remain; any other kind letter names nothing.
        if (parsed.Value.Kind != 'd') return null;

        var box = draft.Boxes.FirstOrDefault(b => b.Key == parsed.Value.Key);
        if (box is null) return null;

        // Draft boxes carry a label key, not a name, so the shown name is the translated hint.
        return box.IsPerson
            ? RuleHolder.Person(hints[box.Label].Value)
            : new RuleHolder(false, box.Form, hints[box.Label].Value);
    }
}
