// StructureValidation — turns the relation graph of client companies into coded issues for the detail pages:
// graph assembly from the DbContext, the rule walk in LegalStructureRules, the missing-contact check and the
// "make contact person" suggestion.

using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Companies;

public class StructureValidation(AppDbContext db, TimeProvider clock, IStringLocalizer<SharedResource> L)
{
    // message templates; the placeholder is the client or person name.
    public const string NoContactText = "{0}: no contact person with an e-mail address. Nothing can be asked from the client.";
    public const string AddContactLabel = "Add contact person";
    public const string SuggestDirector = "{0} is director. Make contact person?";
    public const string SuggestShareholder = "{0} is the largest shareholder. Make contact person?";
    public const string SuggestOwner = "{0} is the owner. Make contact person?";
    public const string SuggestPartner = "{0} is partner. Make contact person?";

    // today in UTC, taken from the injected clock.
    private DateOnly Today() => DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);

    /// <summary>Issues for a single company.</summary>
    public async Task<List<StructureIssue>> IssuesAsync(Guid customerId, LegalForm? form = null, CancellationToken ct = default) =>
        (await ManyAsync([customerId], form, ct)).GetValueOrDefault(customerId) ?? [];

    /// <summary>
    /// Issues for several companies in one go: builds the graph, looks up which companies have a contact person
    /// and runs <see cref="IssuesFrom"/>.
    /// </summary>
    public async Task<Dictionary<Guid, List<StructureIssue>>> ManyAsync(
        IReadOnlyCollection<Guid> ids, LegalForm? form = null, CancellationToken ct = default)
    {
        // The graph and the contact lookup take the same ids and run one after the other on the
        // same DbContext.
        var graph = await GraphAsync(ids, form, ct);
        var withContact = await WithContactAsync(ids, ct);
        return IssuesFrom(graph, ids, withContact);
    }

    /// <summary>The pure graph walk: rule issues per requested company plus a missing-contact issue where needed.</summary>
    public static Dictionary<Guid, List<StructureIssue>> IssuesFrom(StructureGraph graph, IReadOnlyCollection<Guid> ids, HashSet<Guid> withContact)
    {
        var wanted = ids.Select(StructureKeys.Company).ToHashSet();
        // Distinct is needed because ToDictionary throws on a duplicate key. Each requested
        // company gets an entry, even when it has no issues.
        var result = ids.Distinct().ToDictionary(id => id, _ => new List<StructureIssue>());
        foreach (var issue in LegalStructureRules.Validate(graph, n => wanted.Contains(n.Key)))
        {
            // Only issues on company nodes of requested companies are kept. Issues raised on
            // person nodes or on holder companies outside the set are dropped.
            if (StructureKeys.Parse(issue.Node) is ('c', var id, _) && result.TryGetValue(id, out var list))
                list.Add(issue);
        }
        // Companies without a node, or whose node has no Id, get no missing-contact issue.
        foreach (var n in graph.Nodes.Where(n => wanted.Contains(n.Key) && n.Id is { } and var cid && !withContact.Contains(cid)))
            result[n.Id!.Value].Add(new StructureIssue(n.Key, n.Name, "contact.missing", NoContactText, [],
                IssueSeverity.Missing, [new StructureFix(StructureFixKind.AddLink, AddContactLabel, Role: CompanyRole.Contact)]));
        return result;
    }

    /// <summary>
    /// The relation graph for the given companies: their parent and relation shareholders, certificate holders and
    /// the active structural person roles. Holders outside the given set are added as nodes with their own legal form;
    /// shielded holders that the query filters hide are drawn as anonymous nodes.
    /// </summary>
    public async Task<StructureGraph> GraphAsync(
        IReadOnlyCollection<Guid> ids, LegalForm? form = null, CancellationToken ct = default)
    {
        var list = ids.Distinct().ToList();
        var companies = await db.Customers.AsNoTracking()
            .Where(c => list.Contains(c.Id))
            .Select(c => new { c.Id, c.DisplayName, c.ParentCustomerId, c.ParentSharePercent, c.ParentIsDirector, c.StructureKind,
                Form = c.Profile != null ? c.Profile.LegalForm : LegalForm.Unknown }).ToListAsync(ct);
        var relations = await db.CompanyRelations.AsNoTracking()
            .Where(r => list.Contains(r.CustomerId)).ToListAsync(ct);
        var certificates = await db.CompanyCertificateHoldings.AsNoTracking()
            .Where(h => list.Contains(h.StakCustomerId)).ToListAsync(ct);
        var parents = await db.Customers.AsNoTracking()
            .Where(c => c.ParentCustomerId != null && list.Contains(c.ParentCustomerId!.Value))
            .Select(c => c.ParentCustomerId!.Value).ToListAsync(ct);
        var shareholders = await db.CompanyRelations.AsNoTracking()
            .Where(r => r.Role == CompanyRole.Shareholder && list.Contains(r.HolderCustomerId)).Select(r => r.HolderCustomerId).ToListAsync(ct);
        // These are the companies in the set that hold another company, as parent or as
        // shareholder. Derive receives this as its holder flag.
        var holders = parents.Concat(shareholders).ToHashSet();
        // Holders that are themselves requested are excluded, so they are not added a second time
        // as holder nodes. They already get a node from the loop over companies.
        var holderIds = companies.Where(c => c.ParentCustomerId.HasValue).Select(c => c.ParentCustomerId!.Value)
            .Concat(relations.Select(r => r.HolderCustomerId)).Concat(certificates.Select(h => h.HolderCustomerId))
            .Except(list).Distinct().ToList();
        var holderForms = await db.Customers.AsNoTracking().Where(c => holderIds.Contains(c.Id)).Select(c => new { c.Id, c.DisplayName, c.StructureKind,
            Form = c.Profile != null ? c.Profile.LegalForm : LegalForm.Unknown }).ToListAsync(ct);
        var today = Today();
        var structural = StructureRoles.All.ToList();
        var persons = await db.PersonCompanyRoles.AsNoTracking()
            .Where(r => list.Contains(r.CustomerId) && structural.Contains(r.Role)
                && (r.EndDate == null || r.EndDate >= today))
            .Select(r => new { r.Id, r.PersonId, PersonName = r.Person.DisplayName, r.CustomerId, r.Role, r.SharePercent }).ToListAsync(ct);

        var nodes = new List<StructureNode>();
        var edges = new List<StructureEdge>();
        foreach (var c in companies)
        {
            // This is true when the company has a parent or a shareholder relation. Derive
            // receives it as the parent flag.
            var parent = c.ParentCustomerId.HasValue || relations.Any(r => r.CustomerId == c.Id && r.Role == CompanyRole.Shareholder);
            // When a form is given, it replaces the stored legal form of every requested company,
            // for both the node and Derive. Holder nodes keep their own form.
            nodes.Add(new StructureNode(StructureKeys.Company(c.Id), false, false, c.DisplayName, form ?? c.Form,
                CompanyStructure.Derive(c.StructureKind, holders.Contains(c.Id), parent, c.DisplayName, form ?? c.Form), c.Id));
            if (c.ParentCustomerId is { } parentId)
            {
                edges.Add(new StructureEdge(StructureKeys.Company(parentId), StructureKeys.Company(c.Id), CompanyRole.Shareholder, c.ParentSharePercent, EdgeSource.Parent, c.Id));
                // A parent that is also director gives a second edge with the same endpoints, with
                // no share percent.
                if (c.ParentIsDirector)
                    edges.Add(new StructureEdge(StructureKeys.Company(parentId), StructureKeys.Company(c.Id), CompanyRole.Director, null, EdgeSource.ParentDirector, c.Id));
            }
        }
        nodes.AddRange(holderForms.Select(h => new StructureNode(StructureKeys.Company(h.Id), false, false, h.DisplayName, h.Form,
            h.StructureKind, h.Id)));
        edges.AddRange(relations.Select(r => new StructureEdge(StructureKeys.Company(r.HolderCustomerId), StructureKeys.Company(r.CustomerId), r.Role, r.SharePercent, EdgeSource.Relation, r.Id)));
        edges.AddRange(certificates.Select(h => new StructureEdge(StructureKeys.Company(h.HolderCustomerId),
            StructureKeys.Company(h.StakCustomerId), CompanyRole.CertificateHolder, h.SharePercent, EdgeSource.Certificate, h.Id)));
        // One node per person, even when the person has several roles. The name is taken from the
        // first row.
        nodes.AddRange(persons.GroupBy(r => r.PersonId).Select(p => new StructureNode(StructureKeys.Person(p.Key), true, false, p.First().PersonName, LegalForm.Unknown, StructureKind.Auto, p.Key)));
        edges.AddRange(persons.Select(r => new StructureEdge(StructureKeys.Person(r.PersonId), StructureKeys.Company(r.CustomerId), r.Role, r.SharePercent, EdgeSource.PersonRole, r.Id)));

        // holders the query filters left out: shielded ones become anonymous nodes and their edges are redirected
        var missing = holderIds.Except(holderForms.Select(h => h.Id)).ToList();
        // The extra query runs only when some holder was filtered out.
        if (missing.Count > 0)
        {
            // The query filters are bypassed only to learn which missing holders are shielded.
            // Missing holders that are not shielded get no node, but their edges stay with their
            // real key.
            var shown = await db.Customers.AsNoTracking().IgnoreQueryFilters().Where(c => missing.Contains(c.Id) && c.IsShielded)
                .Select(c => c.Id).ToListAsync(ct);
            // Anonymous keys are numbered from 1 in the order the query returns the rows. The
            // first shielded holder gets HiddenKey(1), the second HiddenKey(2), and so on.
            var keys = shown.Select((id, i) => (Key: StructureKeys.Company(id), Hidden: StructureNode.HiddenKey(i + 1)))
                .ToDictionary(k => k.Key, k => k.Hidden);
            nodes.AddRange(keys.Values.Select(k => StructureNode.HiddenCompany(k, L["Shielded company"].Value)));
            // Only the From side is rewritten, so every edge starting at a shielded holder now
            // starts at its anonymous node. The To side is always a requested company, and those
            // are never shielded holders, because holderIds excludes the requested ids.
            edges = edges.Select(e => keys.TryGetValue(e.From, out var k) ? e with { From = k } : e).ToList();
        }
        // With no ids the anchor is the empty string.
        return new StructureGraph { Anchor = list.Count > 0 ? StructureKeys.Company(list[0]) : "", Nodes = nodes, Edges = edges };
    }

    /// <summary>
    /// The given companies that are not shielded and have an active contact person with an e-mail address.
    /// </summary>
    public async Task<HashSet<Guid>> WithContactAsync(IReadOnlyCollection<Guid> ids, CancellationToken ct = default)
    {
        var list = ids.Distinct().ToList();
        var today = Today();
        var visible = db.PersonCompanyRoles.AsNoTracking()
            .Where(r => r.Role == CompanyRole.Contact && (r.EndDate == null || r.EndDate >= today));
        var found = await db.Customers.AsNoTracking()
            .Where(c => list.Contains(c.Id) && !c.IsShielded
                && visible.Any(m => m.CustomerId == c.Id && m.Person.Email != null && m.Person.Email != ""))
            .Select(c => c.Id).ToListAsync(ct);
        return found.ToHashSet();
    }

    /// <summary>
    /// Suggested contact person for "Add contact person": a living person with an active role — director, else the
    /// largest shareholder, else owner, else partner. Returns null when there is none.
    /// </summary>
    public async Task<ContactSuggestion?> SuggestContactAsync(Guid customerId, CancellationToken ct = default)
    {
        var today = Today();
        var rows = await db.PersonCompanyRoles.AsNoTracking()
            .Where(r => r.CustomerId == customerId && (r.EndDate == null || r.EndDate >= today)
                && r.Person.DateOfDeath == null
                && (r.Role == CompanyRole.Director || r.Role == CompanyRole.Shareholder || r.Role == CompanyRole.Owner || r.Role == CompanyRole.Partner))
            .Select(r => new { r.PersonId, r.Person.DisplayName, r.Person.Email, r.Role, r.SharePercent }).ToListAsync(ct);
        // Name order follows the current culture, so ties can resolve differently per request
        // culture.
        var cmp = StringComparer.CurrentCultureIgnoreCase;

        // priority: director, largest shareholder (share % desc, then name), owner, partner; directors and partners by name.
        var pick = rows.Where(p => p.Role == CompanyRole.Director).OrderBy(p => p.DisplayName, cmp)
            .Select(p => (p, SuggestDirector)).FirstOrDefault();
        // The tuple default has a null p, which is how each step falls through to the next role.
        pick = pick.p != null ? pick
            : rows.Where(p => p.Role == CompanyRole.Shareholder).OrderByDescending(p => p.SharePercent ?? 0).ThenBy(p => p.DisplayName, cmp)
                .Select(p => (p, SuggestShareholder)).FirstOrDefault();
        pick = pick.p != null ? pick
            : rows.Where(p => p.Role == CompanyRole.Owner)
                .Select(p => (p, SuggestOwner)).FirstOrDefault();
        pick = pick.p != null ? pick
            : rows.Where(p => p.Role == CompanyRole.Partner).OrderBy(p => p.DisplayName, cmp)
                .Select(p => (p, SuggestPartner)).FirstOrDefault();
        var p = pick.p;
        // An e-mail that is blank or only whitespace is returned as null. The suggestion is still
        // made, so a person without an address can be suggested.
        return p != null ? new ContactSuggestion(p.PersonId, p.DisplayName, pick.Item2, string.IsNullOrWhiteSpace(p.Email) ? null : p.Email) : null;
    }
}
