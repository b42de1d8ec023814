using CustomerPortal.Services.Companies;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// Captures a customer's structure as a self-contained picture for the
/// compliance sheet and the snapshot. Everything is worked out up front, so
/// the stored picture does not change when the chart is redrawn later.
/// </summary>
public class WwftOrganograms(StructureEditor editor)
{
    /// <summary>
    /// The most boxes a captured picture holds; larger charts are trimmed
    /// around the company itself.
    /// </summary>
    public const int MaxBoxes = 40;

    /// <summary>
    /// The chart as it stands, with the UBOs marked by their ids.
    /// </summary>
    public async Task<WwftSnapshot.SnapshotStructure?> CaptureAsync(Guid customerId,
        IReadOnlyDictionary<Guid, string> uboLabels, CancellationToken ct = default)
    {
        var graph = await editor.LoadAsync(customerId, ct);
        return graph is null ? null : From(graph, n => n.IsPerson && n.Id is { } id
            ? uboLabels.GetValueOrDefault(id) : null);
    }

    /// <summary>
    /// The chart as it stands now, with the UBOs read off a snapshot by name
    /// rather than taken from the catalogue at whatever moment this ran.
    /// </summary>
    public async Task<WwftSnapshot.SnapshotStructure?> CurrentAsync(Guid customerId, WwftSnapshot snapshot,
        ComplianceRegime regime, CancellationToken ct = default)
    {
        // Names match trimmed and case-insensitively; a name whose entries are all pseudo gets the
        // regime's fallback label, any real entry makes it plain UBO.
        var labels = snapshot.Ubos
            .Where(u => !u.ShareUnknown && !string.IsNullOrWhiteSpace(u.Name))
            .GroupBy(u => u.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.All(u => u.IsPseudo) ? ComplianceRegimes.FallbackLabel(regime) : "UBO",
                StringComparer.OrdinalIgnoreCase);
        var graph = await editor.LoadAsync(customerId, ct);
        // Boxes that are not people never get a label, even if their name matches.
        return graph is null ? null : From(graph, n => n.IsPerson
            && labels.GetValueOrDefault(n.Name.Trim()) is { } label ? label : null);
    }

    /// <summary>
    /// The editor's graph reduced to what a picture can hold. Draft boxes are
    /// left out before anything else.
    /// </summary>
    public static WwftSnapshot.SnapshotStructure From(StructureGraph graph,
        Func<StructureNode, string?> uboLabel)
    {
        var nodes = graph.Nodes.Where(n => !n.IsDraft).ToList();
        var keys = nodes.Select(n => n.Key).ToHashSet(StringComparer.Ordinal);
        // Self-loops and lines touching a draft box are dropped so every line joins two kept
        // boxes.
        var edges = graph.Edges.Where(e => e.From != e.To && keys.Contains(e.From) && keys.Contains(e.To)).ToList();
        var partial = graph.Truncated;
        if (nodes.Count > MaxBoxes)
        {
            var near = Nearest(graph.Anchor, nodes, edges);
            nodes = nodes.Where(n => near.Contains(n.Key)).ToList();
            // Lines are filtered again so none points at a trimmed box.
            edges = edges.Where(e => near.Contains(e.From) && near.Contains(e.To)).ToList();
            partial = true;
        }
        return new()
        {
            Partial = partial,
            Boxes = nodes.Select(n =>
            {
                var label = uboLabel(n);
                return new WwftSnapshot.SnapshotBox
                {
                    Key = n.Key, Name = n.Name, IsPerson = n.IsPerson,
                    LegalForm = n.IsPerson ? null : n.Form.ToString(),
                    Kind = n.IsPerson ? null : n.Kind.ToString(),
                    KvkNumber = n.IsPerson ? null : n.KvkNumber,
                    IsUbo = label is not null, UboLabel = label,
                    IsThisCompany = n.Key == graph.Anchor
                };
            }).ToList(),
            Lines = edges.Select(e => new WwftSnapshot.SnapshotLine
                { From = e.From, To = e.To, Role = e.Role.ToString(), Percent = e.Percent }).ToList()
        };
    }

    /// <summary>
    /// Who to keep when there are too many boxes. The graph is grown outward
    /// from the company itself, ring by ring, each ring taken in name order,
    /// until the cap is reached.
    /// </summary>
    private static HashSet<string> Nearest(string? anchor, List<StructureNode> nodes, List<StructureEdge> edges)
    {
        var names = nodes.ToDictionary(n => n.Key, n => n.Name, StringComparer.Ordinal);
        // Each edge is walked in both directions so owners and holdings are equally near.
        var next = edges.SelectMany(e => new[] { (a: e.From, b: e.To), (a: e.To, b: e.From) }).ToLookup(p => p.a, p => p.b);
        // Seeding with the anchor alone means a null anchor keeps just that one entry, so no box
        // survives the trim.
        var kept = new HashSet<string>(StringComparer.Ordinal) { anchor! };
        var frontier = new List<string> { anchor! };
        // Stops either at the cap or when the anchor's connected part is exhausted, so a
        // disconnected chart can keep fewer than forty boxes.
        while (frontier.Count > 0 && kept.Count < MaxBoxes)
        {
            // Ordering each ring by name keeps the trimmed picture the same from one capture to
            // the next; keys with no node name sort as null.
            var reached = frontier.SelectMany(k => next[k]).Where(k => !kept.Contains(k)).Distinct()
                .OrderBy(k => names.GetValueOrDefault(k), StringComparer.CurrentCultureIgnoreCase).ToList();
            frontier = [];
            // The last ring is cut off mid-way once the cap is hit, so which boxes survive within
            // it depends on that name order.
            foreach (var key in reached.TakeWhile(_ => kept.Count < MaxBoxes))
            {
                kept.Add(key);
                frontier.Add(key);
            }
        }
        return kept;
    }
}
