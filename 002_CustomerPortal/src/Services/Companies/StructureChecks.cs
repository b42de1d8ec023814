using CustomerPortal.Data;
using static CustomerPortal.Services.Companies.StructureRoles;

namespace CustomerPortal.Services.Companies;

/// <summary>One complaint on a window and the box it complains about.</summary>
public sealed record StructureWarning(string Node, string Text, string Name, string? Number = null);

/// <summary>The warnings shown on a structure: what the legal form of a box
/// requires of its owners, partners, members and board, and what is still
/// missing before the structure is complete.</summary>
public static class StructureChecks
{
    public const string SoleNoOwner = "{0}: an eenmanszaak has one owner, a natural person. Drag the owner onto it.";
    public const string SoleManyOwners = "{0}: an eenmanszaak has exactly one owner. With more owners it is a VOF or a maatschap.";
    public const string SoleCompanyOwner = "{0}: the owner of an eenmanszaak is a natural person, not a company.";
    public const string PartnershipTooFew = "{0}: a VOF or maatschap needs at least 2 partners. Now: {1}.";
    public const string MembersTooFew = "{0}: a rederij or EESV needs at least 2 members. Now: {1}.";
    public const string CvManaging = "{0}: a CV needs at least one managing partner (beherend vennoot).";
    public const string CvLimited = "{0}: a CV needs at least one limited partner (commanditaire vennoot).";
    public const string SharesNot100 = "{0}: the shares add up to {1}, not 100 %.";
    public const string NoShareholder = "{0}: no shareholder yet.";
    public const string StakNoCertificates = "{0}: a STAK without certificate holders. Add who holds the certificates.";
    public const string CertificatesNot100 = "{0}: the certificates add up to {1}, not 100 %.";
    public const string NoBoard = "{0}: no director (bestuurder) yet.";
    public const string NoMembers = "{0}: no members or board yet.";

    public const string MissingPercent =
        "{0}: a percentage is missing on a line. Until it is filled in, the UBOs cannot be determined.";

    public const string EmptyBox =
        "{0}: this box is still empty. Drag an existing company or person onto it, or make a new one.";

    /// <summary>The complaints on one window: every box that is still a draft,
    /// followed by what the legal structure rules find.</summary>
    public static List<StructureWarning> Warnings(StructureGraph graph) =>
    [
        .. graph.Nodes
            .Where(n => n.IsDraft)
            .Select(n => new StructureWarning(n.Key, EmptyBox, n.Name)),

        .. LegalStructureRules.Validate(graph).Select(i => new StructureWarning(
            i.Node,
            i.Text,
            i.NodeName,
            i.Args.FirstOrDefault()?.ToString())),
    ];

    /// <summary>The ownership lines above a company, directly or further up,
    /// that are missing a percentage the rules require. Draft lines are left
    /// out.</summary>
    public static List<StructureEdge> MissingPercentages(StructureGraph graph, string companyKey)
    {
        var list = new List<StructureEdge>();
        var seen = new HashSet<string> { companyKey };
        var queue = new Queue<string>([companyKey]);

        while (queue.TryDequeue(out var key))
        {
            // A key not in the graph is checked as an unknown form rather than failing.
            var form = graph.Find(key)?.Form ?? LegalForm.Unknown;

            // Only ownership lines count here; draft lines are skipped both for the warning and
            // for walking further up.
            foreach (var e in graph.Edges.Where(e =>
                e.To == key && e.Source != EdgeSource.Draft && IsOwnership(e.Role)))
            {
                // A line lacks a percentage only if the rules want one for that role under the
                // form of the company it points to.
                if (e.Percent is null && LegalStructureRules.HasPercent(e.Role, form))
                    list.Add(e);

                // The seen set keeps a loop of owners from being walked forever, and each holder
                // is visited once even when it owns through several lines.
                if (seen.Add(e.From))
                    queue.Enqueue(e.From);
            }
        }

        return list;
    }

    /// <summary>Whether putting <paramref name="holder"/> on <paramref name="company"/>
    /// would close a loop — the company owning itself, directly or through others.</summary>
    public static bool WouldLoop(
        Guid holder,
        Guid company,
        Func<Guid, IEnumerable<Guid>> below)
    {
        // A company placed on itself is a loop without any walk.
        if (holder == company) return true;

        var seen = new HashSet<Guid> { company };
        var queue = new Queue<Guid>([company]);

        while (queue.TryDequeue(out var key))
        {
            // The walk goes down from the company; finding the holder below it means the new line
            // would close a circle.
            foreach (var k in below(key))
            {
                if (k == holder) return true;
                // Each company is expanded once, so cyclic or shared data still ends.
                if (seen.Add(k)) queue.Enqueue(k);
            }
        }

        return false;
    }
}
