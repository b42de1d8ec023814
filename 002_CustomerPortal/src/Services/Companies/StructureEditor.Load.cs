using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// Builds the ownership structure around a company – the companies reached
/// through parent links, relations and certificate holdings up to a cap, the
/// persons holding current roles in them, and the anchor's own drafted boxes
/// and links.
/// </summary>
public partial class StructureEditor
{
  public async Task<StructureGraph?> LoadAsync(Guid anchorId, CancellationToken ct = default)
  {
    // Everything at once, and by id rather than by walking a relation table.
    //
    // The cap is still what decides what is drawn: the walk stops at
    // MaxCompanies and says so.
    var all = await Db.Customers.AsNoTracking()
      .Select(c => new
      {
        c.Id,
        c.DisplayName,
        c.ParentCustomerId,
        c.ParentSharePercent,
        c.ParentIsDirector,
        c.StructureKind,
        c.StructureDraft,
        Form = c.Profile != null ? c.Profile.LegalForm : LegalForm.Unknown,
        Kvk = c.Profile != null ? c.Profile.KvkNumber : null
      })
      .ToDictionaryAsync(c => c.Id, ct);

    // An anchor id that is not in the customer set gives a null result.
    if (!all.TryGetValue(anchorId, out var anchor)) return null;

    var relations = await Db.CompanyRelations.AsNoTracking().ToListAsync(ct);
    var stakes = await Db.CompanyCertificateHoldings.AsNoTracking().ToListAsync(ct);

    // A shielded customer is drawn with its name and KvK number taken out; the anchor, which the
    // user has opened, is drawn as it is.
    var hidden = (await Db.Customers.AsNoTracking().IgnoreQueryFilters()
        .Where(c => c.IsShielded).Select(c => c.Id).ToListAsync(ct))
      .Where(id => all.ContainsKey(id) && id != anchorId)
      .ToHashSet();

    // The posted graph: parent links, relations and certificate holdings.
    var links = new Dictionary<Guid, List<Guid>>();
    // Every link is stored in both directions, so the walk ignores who holds whom. The same pair
    // may be listed twice; inGraph.Add keeps each company to one visit.
    void link(Guid a, Guid b)
    {
      if (!links.TryGetValue(a, out var l)) links[a] = l = new List<Guid>();
      l.Add(b);
      if (!links.TryGetValue(b, out var r)) links[b] = r = new List<Guid>();
      r.Add(a);
    }

    foreach (var c in all.Values.Where(c => c.ParentCustomerId is { } p && all.ContainsKey(p)))
      link(c.Id, c.ParentCustomerId!.Value);

    foreach (var l in relations.Where(l => all.ContainsKey(l.CustomerId) && all.ContainsKey(l.HolderCustomerId)))
      link(l.CustomerId, l.HolderCustomerId);

    foreach (var l in stakes.Where(l => all.ContainsKey(l.StakCustomerId) && all.ContainsKey(l.HolderCustomerId)))
      link(l.StakCustomerId, l.HolderCustomerId);

    // The anchor's statement draft.
    var draft = StructureDraft.Read(anchor.StructureDraft);

    // The anchor counts towards MaxCompanies from the start.
    var inGraph = new HashSet<Guid> { anchorId };
    // Companies named in the draft links are queued here before the walk, without checking the
    // cap, so they are always drawn.
    var start = new Queue<Guid>([anchorId]);

    // Touching the anchor statement puts that statement's companies on the screen.
    foreach (var k in draft.Links.SelectMany(l => new[] { l.From, l.To }))
      if (StructureKeys.Parse(k) is ('c', var id, _) && all.ContainsKey(id) && inGraph.Add(id))
        start.Enqueue(id);

    var truncated = false;

    while (start.TryDequeue(out var id))
    {
      // A shielded company is drawn but not expanded, so the walk never reaches companies only
      // through it.
      if (hidden.Contains(id)) continue;

      // Once the cap is reached, only a neighbour not yet drawn marks the picture as truncated. A
      // neighbour already drawn changes nothing.
      foreach (var next in links.GetValueOrDefault(id) ?? [])
        if (inGraph.Count >= MaxCompanies)
          truncated |= !inGraph.Contains(next);
        else if (inGraph.Add(next))
          start.Enqueue(next);
    }

    // The companies that hold others.
    var ownedCompanies = all.Values
      .Where(c => c.ParentCustomerId != null)
      .Select(c => c.ParentCustomerId!.Value)
      .Concat(relations.Where(l => l.Role == CompanyRole.Shareholder).Select(l => l.HolderCustomerId))
      .ToHashSet();

    var nodes = new List<StructureNode>();
    var edges = new List<StructureEdge>();

    // A link is dropped only when both ends are shielded. A link with one shielded end stays and
    // is drawn against the anonymous key.
    relations = relations
      .Where(l => !hidden.Contains(l.CustomerId) || !hidden.Contains(l.HolderCustomerId))
      .ToList();
    stakes = stakes
      .Where(l => !hidden.Contains(l.StakCustomerId) || !hidden.Contains(l.HolderCustomerId))
      .ToList();

    // A shielded customer is drawn as a box under a key that does not give its id away.
    var hiddenKeys = new Dictionary<Guid, string>();
    string Node(Guid id)
    {
      if (!hidden.Contains(id)) return StructureKeys.Company(id);
      // Keys run h0, h1, … in the order first asked for, so they stay stable only within one call.
      if (!hiddenKeys.TryGetValue(id, out var key)) hiddenKeys[id] = key = $"h{hiddenKeys.Count}";
      return key;
    }

    foreach (var id in inGraph)
    {
      if (hidden.Contains(id))
      {
        nodes.Add(StructureNode.HiddenCompany(Node(id), L["Shielded company"]));
        continue;
      }

      var c = all[id];
      var parent = c.ParentCustomerId;
      // This checks only relations left after the shielded filter. Certificate holdings do not
      // count here.
      var owner = parent.HasValue
                  || relations.Any(l => l.CustomerId == id);

      nodes.Add(new StructureNode(
        StructureKeys.Company(id), false, false,
        c.DisplayName, c.Form,
        CompanyStructure.Derive(c.StructureKind, ownedCompanies.Contains(id),
          owner, c.DisplayName, c.Form), c.Id, c.Kvk, false));

      // The parent edge is drawn only when the parent is in the picture. Node() swaps in the
      // anonymous key when that parent is shielded.
      if (parent is not null && inGraph.Contains(parent.Value))
      {
        // The child is never shielded at this point, so its plain company key is used directly.
        edges.Add(new StructureEdge(Node(parent.Value), StructureKeys.Company(id),
          CompanyRole.Shareholder, c.ParentSharePercent, EdgeSource.Parent, id, -1));

        if (c.ParentIsDirector)
          edges.Add(new StructureEdge(Node(parent.Value), StructureKeys.Company(id),
            CompanyRole.Director, null, EdgeSource.ParentDirector, id, -1));
      }
    }

    // The posted links that the cap did not cut short.
    edges.AddRange(relations
      .Where(l => inGraph.Contains(l.CustomerId) && inGraph.Contains(l.HolderCustomerId))
      .Select(l => new StructureEdge(Node(l.HolderCustomerId), Node(l.CustomerId),
        l.Role, l.SharePercent, EdgeSource.Relation, l.Id, -1)));

    edges.AddRange(stakes
      .Where(l => inGraph.Contains(l.StakCustomerId) && inGraph.Contains(l.HolderCustomerId))
      .Select(l => new StructureEdge(Node(l.HolderCustomerId), Node(l.StakCustomerId),
        CompanyRole.CertificateHolder, l.SharePercent, EdgeSource.Certificate, l.Id, -1)));

    // The persons holding a current structural role in a drawn company.
    var today = Today();
    // Shielded companies are left out, so none of their role holders are shown.
    var ids = inGraph.Where(id => !hidden.Contains(id)).ToList();
    var structural = StructureRoles.All.ToList();

    var roles = await Db.PersonCompanyRoles.AsNoTracking()
      .Where(r => ids.Contains(r.CustomerId) && structural.Contains(r.Role)
                  && (r.EndDate == null || r.EndDate >= today))
      .Select(r => new { r.Id, r.PersonId, r.Person.DisplayName, r.CustomerId, r.Role, r.SharePercent })
      .ToListAsync(ct);

    // Each person gets one box, however many roles they hold. The name comes from the first role
    // row.
    foreach (var g in roles.GroupBy(r => r.PersonId))
      nodes.Add(new StructureNode(StructureKeys.Person(g.Key), true, false,
        g.First().DisplayName, LegalForm.Unknown, StructureKind.Auto, g.Key, null, false));

    edges.AddRange(roles.Select(r => new StructureEdge(StructureKeys.Person(r.PersonId),
      StructureKeys.Company(r.CustomerId), r.Role, r.SharePercent, EdgeSource.PersonRole, r.Id, -1)));

    // The drafted boxes.
    foreach (var box in draft.Boxes)
      nodes.Add(new StructureNode(StructureKeys.Draft(box.Key), box.IsPerson, true,
        L[box.Label].Value, box.Form, box.Kind, null, null, false));

    // The persons the draft links that are not drawn yet.
    var personKeys = draft.Links
      .SelectMany(l => new[] { l.From, l.To })
      .Where(k => k.StartsWith('p') && !nodes.Any(n => n.Key == k))
      .Select(k => Guid.Parse(k[2..]))
      .Distinct()
      .ToList();

    foreach (var person in await Db.Persons.AsNoTracking()
                 .Where(p => personKeys.Contains(p.Id))
                 .Select(p => new { p.Id, p.DisplayName })
                 .ToListAsync(ct))
      nodes.Add(new StructureNode(StructureKeys.Person(person.Id), true, false, person.DisplayName,
        LegalForm.Unknown, StructureKind.Auto, person.Id, null, false));

    // The drafted links whose both ends are on the screen.
    for (var i = 0; i < draft.Links.Count; i++)
    {
      // The index i ties the edge back to its place in the draft's link list.
      var l = draft.Links[i];
      // Both ends must already be in nodes. That covers drawn companies, role holders, draft boxes
      // and the persons loaded just above.
      if (nodes.Any(n => n.Key == l.From) && nodes.Any(n => n.Key == l.To))
        edges.Add(new StructureEdge(l.From, l.To, l.Role, l.Percent, EdgeSource.Draft, Guid.Empty, i));
    }

    return new StructureGraph
    {
      Anchor = StructureKeys.Company(anchorId),
      Nodes = nodes,
      Edges = edges,
      Truncated = truncated,
      Started = draft.Started
    };
  }
}
