using System.Text.RegularExpressions;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// Where a company sits in a structure of companies — the recorded set kind (falling back to
/// the profile) and who it owns.
/// </summary>
public static class CompanyStructure
{
    /// <summary>The kind to show/use — a held set kind wins, otherwise derived.</summary>
    public static StructureKind Derive(StructureKind set, bool ownsCompanies, bool hasParent, string name,
        LegalForm form = LegalForm.Unknown) =>
        set != StructureKind.Auto ? set
        : form == LegalForm.StichtingAdministratiekantoor
          || (form is LegalForm.Unknown or LegalForm.Foundation && IsStakName(name)) ? StructureKind.Stak
        : ownsCompanies && form == LegalForm.Foundation ? StructureKind.FoundationHolding
        : ownsCompanies ? StructureKind.Holding
        : hasParent ? StructureKind.OperatingCompany
        : name.Contains("holding", StringComparison.OrdinalIgnoreCase) ? StructureKind.Holding
        : StructureKind.Independent;

    /// <summary>Does the name argue for an Ltd + STAK (trust office) structure?</summary>
    public static bool IsStakName(string name) =>
        name.Contains("administratiekantoor", StringComparison.OrdinalIgnoreCase)
        || Regex.IsMatch(name, @"\bSTAK\b", RegexOptions.IgnoreCase);

    public static bool IsFoundationKind(StructureKind kind) => kind is StructureKind.Stak or StructureKind.FoundationHolding;

    /// <summary>Kinds that may own companies.</summary>
    public static bool IsOwningKind(StructureKind kind) =>
        kind is StructureKind.Holding or StructureKind.Stak or StructureKind.FoundationHolding;

    public static string KindName(StructureKind kind) => kind switch
    {
        StructureKind.Holding => "Holding",
        StructureKind.OperatingCompany => "Operating company",
        StructureKind.Stak => "STAK (trust office foundation)",
        StructureKind.FoundationHolding => "Foundation holding",
        StructureKind.Auto => "Automatic",
        _ => "Independent company"
    };

    /// <summary>
    /// The indirect ultimate owners: for each company above the anchor — its parent and other
    /// owners, and theirs in turn — the people on that company by shareholding percentage (the
    /// stake of that company in the anchor compounds), and the people behind its certificate
    /// holders by certificate share, marked with the certificate-holder flag.
    /// Only people who are a shareholder, certificate holder or director there appear. The flags
    /// combine; a person is DGA only when shareholder and director are both true.
    /// </summary>
    public static List<IndirectOwner> IndirectOwners(Guid companyId,
        IReadOnlyDictionary<Guid, Node> companies, ILookup<Guid, PersonRole> roles,
        ILookup<Guid, CompanyHolder>? companyHolders = null,
        ILookup<Guid, OtherOwner>? otherOwners = null)
    {
        var result = new List<IndirectOwner>();

        void AddOwners(Guid parentId, string parentName, decimal? stake)
        {
            // A company with no loaded roles yields an empty group, not an error. BoardMember rows
            // appear only alongside one of the three roles tested below.
            foreach (var g in roles[parentId].GroupBy(r => r.PersonId))
            {
                // A person with both a shareholder row and a certificate-holder row on the same
                // company gets both shares summed into one entry. Null shares count as 0.
                var shares = g.Where(r => r.Role is CompanyRole.Shareholder or CompanyRole.CertificateHolder)
                    .Sum(r => r.Share ?? 0m);
                var shareholder = g.Any(r => r.Role == CompanyRole.Shareholder);
                var certificateHolder = g.Any(r => r.Role == CompanyRole.CertificateHolder);
                var director = g.Any(r => r.Role == CompanyRole.Director);

                if (shareholder || director || certificateHolder)
                    result.Add(new IndirectOwner(g.Key, g.First().Name, parentId, parentName,
                        (shareholder || certificateHolder) && shares > 0 && stake is { } s
                            ? decimal.Round(shares * s / 100m, 2) : null,
                        shareholder, director, certificateHolder));
            }

            foreach (var holder in companyHolders?[parentId] ?? Enumerable.Empty<CompanyHolder>())
                foreach (var g in roles[holder.HolderId].GroupBy(r => r.PersonId))
                {
                    // Behind a certificate-holding company, only the people's shareholdings count.
                    // The entry is marked as a certificate holder and never as a shareholder, so
                    // IsDga is always false here.
                    var shares = g.Where(r => r.Role == CompanyRole.Shareholder).Sum(r => r.Share ?? 0m);
                    var shareholder = g.Any(r => r.Role == CompanyRole.Shareholder);
                    var director = g.Any(r => r.Role == CompanyRole.Director);
                    if (shareholder || director)
                        result.Add(new IndirectOwner(g.Key, g.First().Name, holder.HolderId, holder.HolderName,
                            shares > 0 && holder.Percent is { } hp && stake is { } s
                                ? decimal.Round(shares * hp / 100m * s / 100m, 2) : null,
                            false, director, true));
                }
        }

        // Walks outward: the owners of each company are rated through their stake in that
        // company, so ownership runs across any number of levels (anchor → parent → holding →
        // foundation → …).
        var done = new HashSet<Guid> { companyId };
        // The walk starts at the anchor with a full 100% stake, and the anchor itself is already
        // in done, so it can never be reported as its own owner.
        var queue = new List<(Guid id, decimal? stake)> { (companyId, 100m) };
        while (queue.Count > 0)
        {
            var next = new List<(Guid id, decimal? stake)>();
            foreach (var (id, stake) in queue)
            {
                // An id outside the loaded companies is skipped, along with everything above it.
                if (!companies.TryGetValue(id, out var c)) continue;

                var owners = new List<(Guid id, decimal? share)>();
                if (c.ParentId is { } p) owners.Add((p, c.ParentShare));
                // Owners that sit on the company without being attached as its parent, valued by
                // their own stake.
                foreach (var other in otherOwners?[id] ?? Enumerable.Empty<OtherOwner>())
                    if (owners.All(o => o.id != other.HolderId))
                        owners.Add((other.HolderId, other.Share));

                foreach (var (ownerId, share) in owners)
                {
                    // Each owner is visited once, through the first path that reaches it, and that
                    // path's stake is kept. A second route to the same company adds nothing, and a
                    // loop in the ownership data ends here instead of cycling.
                    if (!done.Add(ownerId)) continue;
                    if (!companies.TryGetValue(ownerId, out var oc)) continue;
                    // Compounds the stake level by level. The anchor is 100; a parent holding 60%
                    // gets 60; that parent's own owner at 50% gets 100 × 60 / 100 × 50 / 100 = 30.
                    // If any share on the path is null, the stake is null from there on upward.
                    decimal? own = stake is { } s0 && share is { } q ? s0 * q / 100m : null;
                    AddOwners(ownerId, oc.Name, own);
                    next.Add((ownerId, own));
                }
            }
            // Works breadth first. All owners at one level are handled before the next, so a
            // company reachable at two depths is rated through the shallower path.
            queue = next;
        }
        return result;
    }

    /// <summary>
    /// Loads the structure view for <paramref name="customerId"/> from the database.
    /// All companies, the ownership and director relations, the certificate holdings and the
    /// active roles of the people involved are each read in one query and combined in memory.
    /// </summary>
    public static async Task<View?> LoadAsync(AppDbContext db, Guid customerId, DateOnly today,
        CancellationToken ct = default)
    {
        // 1. Load all customers with scalar fields AND profile.legalForm.
        var all = await db.Customers.AsNoTracking()
            .Select(c => new
            {
                c.Id,
                c.DisplayName,
                c.ParentCustomerId,
                c.ParentSharePercent,
                c.ParentIsDirector,
                c.StructureKind,
                Form = c.Profile != null ? c.Profile.LegalForm : LegalForm.Unknown
            })
            .ToListAsync(ct);

        // Each company's legal form from its profile, Unknown when no profile exists, used by
        // Derive throughout.
        var forms = all.ToDictionary(c => c.Id, c => c.Form);

        // Build a lightweight node dictionary — all in memory from the single query above.
        var nodes = all.ToDictionary(
            c => c.Id,
            c => new Node(c.DisplayName, c.ParentCustomerId, c.ParentSharePercent, c.StructureKind));

        // 2. All ownership relations — returned as a flat list.
        var relations = await CompanyGroups.OwnershipRelations(db)
            .Select(r => new { r.CustomerId, r.HolderCustomerId, r.SharePercent })
            .ToListAsync(ct);

        // Drops self-ownership and relations naming companies that were not loaded. Later
        // nodes[...] lookups on these rows rely on this.
        var all2 = relations
            .Where(r => r.CustomerId != r.HolderCustomerId
                && all.Any(c => c.Id == r.CustomerId) && all.Any(c => c.Id == r.HolderCustomerId))
            .ToList();

        // Director relations, to mark a holder as director of the company it owns.
        var directorQuery = await db.CompanyRelations.AsNoTracking()
            .Where(r => r.Role == CompanyRole.Director)
            .Select(r => new { r.CustomerId, r.HolderCustomerId })
            .ToListAsync(ct);

        // Pairs are (company, holder). IsKnownDirector must be called in that order.
        var directorPairs = directorQuery.Select(r => (r.CustomerId, r.HolderCustomerId)).ToHashSet();
        bool IsKnownDirector(Guid company, Guid holder) => directorPairs.Contains((company, holder));

        // Companies that own another: the parent of some company, or a holder in an ownership relation.
        var owning = all.Where(c => c.ParentCustomerId != null).Select(c => c.ParentCustomerId!.Value)
            .Concat(all2.Select(r => r.HolderCustomerId)).ToHashSet();

        // Other owners exclude the attached parent. When the same company and holder pair appears
        // more than once, only the first row is kept.
        var otherOwners = all2.Where(r => nodes[r.CustomerId].ParentId != r.HolderCustomerId)
            .GroupBy(r => (r.CustomerId, r.HolderCustomerId))
            .Select(g => g.First()).ToLookup(r => r.CustomerId,
            r => new OtherOwner(r.HolderCustomerId, r.SharePercent));

        // The anchor company, taken from the query result above.
        var me = all.SingleOrDefault(c => c.Id == customerId);
        if (me is null) return null;
        var parent = me.ParentCustomerId is { } pk && nodes.TryGetValue(pk, out var p)
            ? new CompanyLink(pk, p.Name, me.ParentSharePercent,
                me.ParentIsDirector || IsKnownDirector(customerId, pk), Derive(p.SetKind, owning.Contains(pk), nodes[pk].ParentId.HasValue || otherOwners[pk].Any(), p.Name, forms[pk]))
            : null;
        // Other owners of the anchor, sorted by name. The order decides which one is promoted when
        // there is no parent.
        var ownerLinks = otherOwners[customerId].Select(o => new CompanyLink(o.HolderId, nodes[o.HolderId].Name, o.Share,
            IsKnownDirector(customerId, o.HolderId), Derive(nodes[o.HolderId].SetKind, owning.Contains(o.HolderId), nodes[o.HolderId].ParentId.HasValue || otherOwners[o.HolderId].Any(), nodes[o.HolderId].Name, forms[o.HolderId])))
            .OrderBy(l => l.Name).ToList();
        // With no attached parent, the alphabetically first other owner is shown as the parent and
        // removed from ownerLinks, so it is not listed twice.
        if (parent is null && ownerLinks.Count > 0)
        {
            parent = ownerLinks[0];
            ownerLinks.RemoveAt(0);
        }

        // Subsidiaries are the companies whose attached parent is this company, plus those it owns
        // only through a relation. The second group excludes companies already in the first, and
        // keeps one row per company.
        var subs = all
            .Where(c => c.ParentCustomerId == customerId)
            .Select(c => new CompanyLink(c.Id, c.DisplayName, c.ParentSharePercent,
                c.ParentIsDirector || IsKnownDirector(c.Id, customerId), Derive(c.StructureKind, owning.Contains(c.Id), nodes[c.Id].ParentId.HasValue || otherOwners[c.Id].Any(), c.DisplayName, c.Form)))
            .Concat(all2.Where(r => r.HolderCustomerId == customerId && nodes[r.CustomerId].ParentId != customerId)
                .GroupBy(r => r.CustomerId).Select(g => g.First())
                .Select(r => new CompanyLink(r.CustomerId, nodes[r.CustomerId].Name, r.SharePercent,
                    IsKnownDirector(r.CustomerId, customerId),
                    Derive(nodes[r.CustomerId].SetKind, owning.Contains(r.CustomerId), nodes[r.CustomerId].ParentId.HasValue || otherOwners[r.CustomerId].Any(), nodes[r.CustomerId].Name, forms[r.CustomerId]))))
            .OrderBy(l => l.Name).ToList();
        // The chain above this company — the anchor, its parent and other owners, and theirs in
        // turn.
        var chain = new List<Guid> { customerId };
        // The chain grows while it is being iterated, so owners of owners are picked up. The
        // Contains check stops repeats and ends loops. A null ParentId fails the pattern test and
        // is dropped.
        for (var i = 0; i < chain.Count; i++)
        {
            var id = chain[i];
            foreach (var x in new[] { nodes[id].ParentId }.Concat(otherOwners[id].Select(o => (Guid?)o.HolderId))
                .Where(x => x is { } q && nodes.ContainsKey(q) && !chain.Contains(q)))
                chain.Add((Guid)x!);
        }
        // Certificate holdings of the chain's STAKs and those held by this company: to know
        // their owners, and whose roles to load.
        var holdings = await db.CompanyCertificateHoldings.AsNoTracking()
            .Where(h => chain.Contains(h.StakCustomerId) || h.HolderCustomerId == customerId)
            .Select(h => new { StakId = h.StakCustomerId, HolderId = h.HolderCustomerId, h.SharePercent })
            .ToListAsync(ct);
        // Only certificate holders of STAKs in the chain, and only holders that are loaded
        // companies, take part in tracing ownership.
        var certHoldersAll = holdings.Where(h => chain.Contains(h.StakId) && nodes.ContainsKey(h.HolderId))
            .ToLookup(h => h.StakId, h => new CompanyHolder(h.HolderId, nodes[h.HolderId].Name, h.SharePercent));
        // Roles are needed for every company in the chain and for every company holding
        // certificates in it, since people are read off both.
        var peopleOf = chain.Concat(certHoldersAll.SelectMany(g => g.Select(h => h.HolderId)))
            .Distinct().ToList();
        // A role counts while EndDate is null or on or after today, so it still counts on its last
        // day.
        var roleRows = await db.PersonCompanyRoles.AsNoTracking()
            .Where(r => peopleOf.Contains(r.CustomerId)
                && (r.EndDate == null || r.EndDate >= today)
                && (r.Role == CompanyRole.Shareholder || r.Role == CompanyRole.Director
                    || r.Role == CompanyRole.CertificateHolder || r.Role == CompanyRole.SupervisoryDirector))
            .Select(r => new { r.CustomerId, r.PersonId, Name = r.Person.DisplayName, r.Role, r.SharePercent })
            .ToListAsync(ct);
        var roles = roleRows.ToLookup(r => r.CustomerId,
            r => new PersonRole(r.PersonId, r.Name, r.Role, r.SharePercent));
        // Has a parent when attached to one or when owned through a relation.
        var kind = Derive(me.StructureKind, owning.Contains(customerId), nodes[customerId].ParentId.HasValue || otherOwners[customerId].Any(), me.DisplayName, forms[customerId]);
        var certificateHolders = certHoldersAll[customerId]
            .OrderBy(h => h.HolderName)
            .Select(h => new CompanyLink(h.HolderId, h.HolderName, h.Percent, false,
                Derive(nodes[h.HolderId].SetKind, owning.Contains(h.HolderId), nodes[h.HolderId].ParentId.HasValue || otherOwners[h.HolderId].Any(), nodes[h.HolderId].Name, forms[h.HolderId])))
            .ToList();
        // Flags an owning kind that has no people recorded on it and no certificate holders.
        var missing = IsOwningKind(kind) && !roles[customerId].Any()
                      && certificateHolders.Count == 0;
        // Holdings where this company is the certificate holder. STAKs that are not loaded
        // companies are left out.
        var holdsCertificatesOf = holdings
            .Where(h => h.HolderId == customerId && nodes.ContainsKey(h.StakId))
            .Select(h => new CompanyLink(h.StakId, nodes[h.StakId].Name, h.SharePercent, false,
                Derive(nodes[h.StakId].SetKind, owning.Contains(h.StakId), nodes[h.StakId].ParentId.HasValue || otherOwners[h.StakId].Any(), nodes[h.StakId].Name, forms[h.StakId])))
            .OrderBy(l => l.Name).ToList();
        // Candidate certificate holders, offered only for an STAK or a foundation: every other
        // company that is no sole proprietorship or private individual and holds no certificates yet.
        var certificateHolderOptions = kind == StructureKind.Stak || forms[customerId] is LegalForm.Foundation or LegalForm.StichtingAdministratiekantoor
            ? all.Where(c => c.Id != customerId && c.Form is not LegalForm.SoleProprietorship and not LegalForm.PrivateIndividual)
                .OrderBy(c => c.DisplayName)
                .Where(h => h.Id != customerId && certificateHolders.All(x => x.Id != h.Id))
                .Select(h => new CompanyLink(h.Id, h.DisplayName, null, false,
                    Derive(h.StructureKind, owning.Contains(h.Id), nodes[h.Id].ParentId.HasValue || otherOwners[h.Id].Any(), h.DisplayName, h.Form))).ToList()
            : new List<CompanyLink>();
        return new View(customerId, me.DisplayName, kind, me.StructureKind, parent, subs, IndirectOwners(customerId,
            nodes, roles, certHoldersAll, otherOwners), missing, certificateHolders,
            holdsCertificatesOf, certificateHolderOptions, ownerLinks);
    }

    public sealed record CompanyLink(Guid Id, string Name, decimal? Share, bool IsDirector, StructureKind Kind);

    /// <param name="IsShareholder">A shareholder of the company it is reached through.</param>
    /// <param name="IsDirector">A director of the company it is reached through.</param>
    /// <param name="IsCertificateHolder">Reached through a certificate holding.</param>
    /// <summary>A person who ultimately owns part of the company, with the owning path.</summary>
    public sealed record IndirectOwner(Guid PersonId, string Name, Guid ViaId, string ViaName, decimal? Percent,
        bool IsShareholder, bool IsDirector, bool IsCertificateHolder = false)
    {
        /// <summary>Shareholder AND director of the company it is reached through.</summary>
        public bool IsDga => IsShareholder && IsDirector;
    }

    /// <summary>
    /// The certificate lists and OtherParents default to null, but LoadAsync always fills them,
    /// possibly with an empty list.
    /// </summary>
    public sealed record View(Guid Id, string Name, StructureKind Kind, StructureKind SetKind,
        CompanyLink? Parent, List<CompanyLink> Subsidiaries,
        List<IndirectOwner> IndirectOwners, bool MissingPeople,
        List<CompanyLink>? CertificateHolders = null, List<CompanyLink>? HoldsCertificatesOf = null,
        List<CompanyLink>? CertificateHolderOptions = null, List<CompanyLink>? OtherParents = null);

    /// <summary>A company with its parent and the parent's share in it.</summary>
    public sealed record Node(string Name, Guid? ParentId, decimal? ParentShare, StructureKind SetKind);

    /// <summary>Someone sitting on a company without being attached to it as its parent.</summary>
    public sealed record OtherOwner(Guid HolderId, decimal? Share);

    /// <summary>A company holding certificates of an STAK, with its share.</summary>
    public sealed record CompanyHolder(Guid HolderId, string HolderName, decimal? Percent);

    /// <summary>A person sitting on a company record, with their role and share.</summary>
    public sealed record PersonRole(Guid PersonId, string Name, CompanyRole Role, decimal? Share);
}
