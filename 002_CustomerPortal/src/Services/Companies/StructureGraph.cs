using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CustomerPortal.Data;

namespace CustomerPortal.Services.Companies;

/// <summary>Where an edge within a snapshot came from: the underlying record, or the form in progress.</summary>
public enum EdgeSource
{
    Parent,
    ParentDirector,
    Relation,
    Certificate,
    PersonRole,
    Draft,
}

/// <summary>
/// A party in a snapshot. Persons and companies on file carry an <see cref="Id"/>, so the row can
/// become a link to the entry. Draft parties have no stable <see cref="Id"/>: they are referenced by
/// <see cref="Key"/>, which holds for one render only.
/// </summary>
public sealed record StructureNode(
    string Key,
    bool IsPerson,
    bool IsDraft,
    string Name,
    LegalForm Form,
    StructureKind Kind,
    Guid? Id,
    string? KvkNumber = null,
    bool Hidden = false)
{
    /// <summary>A placeholder for one or more aggregated entities above the cutoff.</summary>
    public static StructureNode HiddenCompany(string key, string name) =>
        new(key, IsPerson: false, IsDraft: false, name, LegalForm.Unknown, StructureKind.Auto, null, Hidden: true);

    /// <summary>
    /// Keys of placeholders are numbered, e.g. HiddenKey(3) gives "h:3"; invariant culture keeps
    /// the digits plain in any locale.
    /// </summary>
    public static string HiddenKey(int n) => "h:" + n.ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// A directed edge <c>From → To</c>, labelled with the role one of the parties holds and, where
/// relevant, the percentage belonging to it. <see cref="Index"/> is the entry's position in the
/// draft at the time; it is only meaningful for a <see cref="EdgeSource.Draft"/> edge.
/// </summary>
public sealed record StructureEdge(
    string From,
    string To,
    CompanyRole Role,
    decimal? Percent,
    EdgeSource Source,
    Guid RecordId,
    int Index = -1)
{
    /// <summary>
    /// What identifies this edge to the client: which record, or for a draft row, its position in the form.
    /// </summary>
    public string Ref => Source switch
    {
        EdgeSource.Parent => "parent:" + RecordId.ToString("N"),
        EdgeSource.ParentDirector => "parentdir:" + RecordId.ToString("N"),
        EdgeSource.Relation => "rel:" + RecordId.ToString("N"),
        EdgeSource.Certificate => "cert:" + RecordId.ToString("N"),
        EdgeSource.PersonRole => "role:" + RecordId.ToString("N"),
        _ => "draft:" + Index.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Decomposes a ref into <see cref="EdgeSource"/>, record and draft position, or null if the ref is not
    /// in shape: a ref from the client is untrusted, the matching edge is looked up later.
    /// </summary>
    public static (EdgeSource Source, Guid RecordId, int Index)? ParseRef(string? value)
    {
        // A null ref is treated as empty, which splits into one part and is rejected by the length
        // check; a Guid never contains a colon, so exactly two parts are required.
        var parts = (value ?? "").Split(':');
        if (parts.Length != 2)
        {
            return null;
        }

        if (parts[0] == "draft")
        {
            // NumberStyles.None refuses signs and whitespace, so a draft index is always zero or
            // more; "draft:-1" is rejected even though an edge's default Index is -1.
            if (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var index))
            {
                return null;
            }

            // A draft ref carries no record, so the record id is Guid.Empty and only the index
            // identifies the row.
            return (EdgeSource.Draft, Guid.Empty, index);
        }

        EdgeSource? source = parts[0] switch
        {
            "parent" => EdgeSource.Parent,
            "parentdir" => EdgeSource.ParentDirector,
            "rel" => EdgeSource.Relation,
            "cert" => EdgeSource.Certificate,
            "role" => EdgeSource.PersonRole,
            _ => null,
        };

        // An unknown prefix and an unparseable id both give null, so a caller never gets a
        // half-filled result.
        if (source is not { } kind || !Guid.TryParse(parts[1], out var recordId))
        {
            return null;
        }

        // Record refs carry no position, matching the default Index of -1 on a non-draft edge.
        return (kind, recordId, -1);
    }
}

/// <summary>A snapshot of the structure: nodes and the edges between them, of one anchor.</summary>
public sealed class StructureGraph
{
    public List<StructureNode> Nodes { get; init; } = [];
    public List<StructureEdge> Edges { get; init; } = [];

    /// <summary>The key of the entity the graph is built around.</summary>
    public required string Anchor { get; init; }

    /// <summary>Whether the snapshot was cut off above, because the chain of parent entities was deemed too long.</summary>
    public bool Truncated { get; init; }

    /// <summary>Whether the user has begun entering parties.</summary>
    public bool Started { get; init; }

    public StructureNode? Find(string key) => Nodes.FirstOrDefault(n => n.Key == key);

    /// <summary>
    /// Lays out the graph and returns the rows of the structure card, from top to bottom. Parties are
    /// distributed over the rows by level — the longest chain of parents above them — so that a shared
    /// parent or subsidiary is drawn once and edges never point upwards. A person sits one row above
    /// the highest entity it points to. Within a row come first the physical persons, then the bodies,
    /// each alphabetically.
    /// </summary>
    public List<List<StructureNode>> Rows()
    {
        var level = new Dictionary<string, int>();
        var bodies = Nodes.Where(n => !n.IsPerson).Select(n => n.Key).ToList();
        foreach (var body in bodies)
        {
            level[body] = 0;
        }

        // Only edges between two bodies count for levels, and a self-edge is dropped because it
        // would raise its own level on every pass.
        var bodyEdges = Edges.Where(e => level.ContainsKey(e.From) && level.ContainsKey(e.To) && e.From != e.To).ToList();
        // A longest-path relaxation: each pass lengthens a chain by at least one edge, so
        // bodies.Count passes cover any acyclic chain; a cycle would keep raising levels, and the
        // cap stops it after that many passes.
        for (var i = 0; i < bodies.Count; i++)
        {
            var changed = false;
            foreach (var edge in bodyEdges)
            {
                if (level[edge.To] < level[edge.From] + 1)
                {
                    level[edge.To] = level[edge.From] + 1;
                    changed = true;
                }
            }

            if (!changed)
            {
                break;
            }
        }

        foreach (var person in Nodes.Where(n => n.IsPerson))
        {
            // A person is placed against the lowest level it points to, so it sits above every
            // body it holds a role in; with no edge to a body it defaults to level 0 and lands one
            // row above the top.
            var above = Edges.Where(e => e.From == person.Key && level.ContainsKey(e.To)).Select(e => level[e.To]).DefaultIfEmpty(0).Min();
            level[person.Key] = above - 1;
        }

        // Persons can end at -1 or below, so all levels are shifted so the topmost row becomes
        // group 0; with an empty graph this stays 0.
        var min = level.Values.DefaultIfEmpty(0).Min();
        var compare = StringComparer.CurrentCultureIgnoreCase;
        // A node missing from the level map counts as level 0, so it shares the top row of bodies.
        return Nodes
            .GroupBy(n => level.GetValueOrDefault(n.Key) - min)
            .OrderBy(g => g.Key)
            .Select(g => g.OrderBy(n => n.IsPerson ? 0 : 1).ThenBy(n => n.Name, compare).ToList())
            .ToList();
    }
}
