/*
 * Swaps the places of two companies in a structure drawing. SwapDataAsync collects every stored
 * link that touches either company: child parent fields, company relations, certificate holdings
 * and current person roles, along with the names they need. SwapAsync first checks each link at
 * its swapped ends and stops at the first refusal. It then rewrites the parent fields, clearing
 * them before setting them, and the other records in place. Finally it adds an audit entry and
 * saves everything in one call.
 */
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Companies;

public partial class StructureBoxes
{
    /// <summary>
    /// Every stored link that touches either company, from the five places links live, with the
    /// names, forms and kinds of the companies and the names of the persons involved.
    /// </summary>
    private async Task<SwapData> SwapDataAsync(Guid a, Guid b, CancellationToken ct)
    {
        // Both ids are matched at once in every query below.
        var pair = new[] { a, b };
        // Used to leave out person roles that ended before today.
        var today = Today();
        var links = new List<SwapLink>();

        // Each child with a parent gives a shareholder link, and also a director link when
        // ParentIsDirector is set. The child's id serves as both the record id and the To end.
        foreach (var c in await db.Customers.AsNoTracking()
                     .Where(c => c.ParentCustomerId != null && (pair.Contains(c.Id) || pair.Contains(c.ParentCustomerId!.Value)))
                     .Select(c => new { c.Id, Parent = c.ParentCustomerId!.Value, c.ParentSharePercent, c.ParentIsDirector })
                     .ToListAsync(ct))
        {
            links.Add(new SwapLink(Store.Parent, c.Id, false, c.Parent, c.Id, CompanyRole.Shareholder, c.ParentSharePercent));
            if (c.ParentIsDirector)
                links.Add(new SwapLink(Store.ParentDirector, c.Id, false, c.Parent, c.Id, CompanyRole.Director, null));
        }
        links.AddRange((await db.CompanyRelations.AsNoTracking()
                .Where(r => pair.Contains(r.CustomerId) || pair.Contains(r.HolderCustomerId)).ToListAsync(ct))
            .Select(r => new SwapLink(Store.Relation, r.Id, false, r.HolderCustomerId, r.CustomerId, r.Role, r.SharePercent)));
        links.AddRange((await db.CompanyCertificateHoldings.AsNoTracking()
                .Where(h => pair.Contains(h.StakCustomerId) || pair.Contains(h.HolderCustomerId)).ToListAsync(ct))
            .Select(h => new SwapLink(Store.Certificate, h.Id, false, h.HolderCustomerId, h.StakCustomerId,
                CompanyRole.CertificateHolder, h.SharePercent)));
        var structural = StructureRoles.All.ToList();
        // Only the company end is matched, because a person's end stays the same in a swap.
        links.AddRange((await db.PersonCompanyRoles.AsNoTracking()
                .Where(r => pair.Contains(r.CustomerId) && structural.Contains(r.Role) && (r.EndDate == null || r.EndDate >= today))
                .ToListAsync(ct))
            .Select(r => new SwapLink(Store.PersonRole, r.Id, true, r.PersonId, r.CustomerId, r.Role, r.SharePercent)));

        // a and b are added so that Companies[a] and Companies[b] exist for the audit and the
        // message, even with no links at all.
        var companyIds = links.Where(l => !l.FromPerson).Select(l => l.From).Concat(links.Select(l => l.To)).Concat(pair).Distinct().ToList();
        var companies = await db.Customers.AsNoTracking().Where(c => companyIds.Contains(c.Id))
            .Select(c => new { c.Id, c.DisplayName, Form = c.Profile != null ? c.Profile.LegalForm : LegalForm.Unknown, c.StructureKind })
            .ToDictionaryAsync(c => c.Id, c => new Box(c.DisplayName, c.Form, c.StructureKind), ct);
        // Only person links have a person at their From end.
        var personIds = links.Where(l => l.FromPerson).Select(l => l.From).Distinct().ToList();
        var persons = await db.Persons.AsNoTracking().Where(p => personIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.DisplayName, ct);
        return new SwapData(links, companies, persons);
    }

    /// <summary>
    /// Swaps the places of two companies in the drawing: every link of the one moves to the other,
    /// each checked by the guard at its new ends first. Nothing is saved when one is refused.
    /// </summary>
    public async Task<StructureEditor.Outcome> SwapAsync(Guid anchorId, string aKey, string bKey, CancellationToken ct = default)
    {
        var plan = await SwapPlanAsync(anchorId, aKey, bKey, ct);
        // Plan checks come first and return without loading any links.
        if (plan is null) return StructureEditor.Outcome.Error(L["This box no longer exists."]);
        if (!plan.Allowed) return StructureEditor.Outcome.Error(plan.Reason ?? L["This cannot be swapped."]);
        // A non-null plan is taken to mean both keys parse.
        var a = StructureKeys.Parse(aKey)!.Value.id;
        var b = StructureKeys.Parse(bKey)!.Value.id;
        var data = await SwapDataAsync(a, b, ct);

        // Every link is checked before anything changes, so a refusal leaves the database as it
        // was.
        foreach (var link in data.Links)
            if (await CheckAsync(link, Swapped(link.From, a, b), Swapped(link.To, a, b), ct) is { Length: > 0 } refused)
                return StructureEditor.Outcome.Error(refused);

        // Parent links are written by their child: the children's parent fields are cleared
        // first, then set again at the swapped ends.
        var parentLinks = data.Links.Where(l => l.Store is Store.Parent or Store.ParentDirector).ToList();
        // Both the current and the swapped child are loaded, so that every child written below is
        // tracked.
        var children = parentLinks.Select(l => l.To).Concat(parentLinks.Select(l => Swapped(l.To, a, b))).Distinct().ToList();
        var tracked = await db.Customers.Where(c => children.Contains(c.Id)).ToDictionaryAsync(c => c.Id, ct);
        // All old parent fields are cleared before any are set. When a and b are both children,
        // clearing one after setting it would wipe the link it had just been given.
        foreach (var child in tracked.Values.Where(c => parentLinks.Any(l => l.To == c.Id)))
        {
            child.ParentCustomerId = null;
            child.ParentSharePercent = null;
            child.ParentIsDirector = false;
        }
        foreach (var link in parentLinks)
        {
            // The swapped child is always in tracked, because it was added to children above.
            var child = tracked[Swapped(link.To, a, b)];
            child.ParentCustomerId = Swapped(link.From, a, b);
            // A child's shareholder and director links land on the same child, one setting the
            // share and the other the flag.
            if (link.Store == Store.Parent) child.ParentSharePercent = link.Percent;
            else child.ParentIsDirector = true;
        }
        // The parent stores were written above, so this switch skips them.
        foreach (var link in data.Links)
            switch (link.Store)
            {
                case Store.Relation:
                    var relation = await db.CompanyRelations.SingleAsync(r => r.Id == link.RecordId, ct);
                    relation.HolderCustomerId = Swapped(link.From, a, b);
                    relation.CustomerId = Swapped(link.To, a, b);
                    break;
                case Store.Certificate:
                    var holding = await db.CompanyCertificateHoldings.SingleAsync(h => h.Id == link.RecordId, ct);
                    holding.HolderCustomerId = Swapped(link.From, a, b);
                    holding.StakCustomerId = Swapped(link.To, a, b);
                    break;
                // The person stays and only the company end of the role moves.
                case Store.PersonRole:
                    var role = await db.PersonCompanyRoles.SingleAsync(r => r.Id == link.RecordId, ct);
                    role.CustomerId = Swapped(link.To, a, b);
                    break;
            }

        // The before and after lines are built from the same links, so the entry shows each line
        // moving.
        audit.Add("group.swapped", anchorId, "Customer", anchorId.ToString(), new
        {
            A = data.Companies[a].Name,
            B = data.Companies[b].Name,
            Before = data.Links.Select(l => Plain(data, l, l.From, l.To)).ToList(),
            After = data.Links.Select(l => Plain(data, l, Swapped(l.From, a, b), Swapped(l.To, a, b))).ToList(),
        });
        // One save writes the cleared and set parent fields, the moved records and the audit entry
        // together.
        await db.SaveChangesAsync(ct);
        return new StructureEditor.Outcome(true, L["{0} and {1} have swapped places.", data.Companies[a].Name, data.Companies[b].Name]);
    }
}
