using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services;

/// <summary>
/// The structure around a company: the companies that sit under a parent company with a
/// percentage, the kind of structure a company heads, and certificates held in a STAK.
/// </summary>
public partial class CompanyGroups(AppDbContext db, AuditLog audit, Notifier notifier, IStringLocalizer<SharedResource> L, StructureGuard guard)
{
    /// <summary>The company relations that make one company an owner of another: shareholders and owners, not ended.</summary>
    public static IQueryable<CompanyRelation> OwnershipRelations(AppDbContext db) =>
        db.CompanyRelations.Where(r => (r.Role == CompanyRole.Shareholder || r.Role == CompanyRole.Owner) && r.EndDate == null);

    /// <summary>
    /// Roles that count as holding a share in a company.
    /// </summary>
    public static readonly CompanyRole[] OwnershipRoles =
    [
        CompanyRole.Owner, CompanyRole.Partner, CompanyRole.LimitedPartner,
        CompanyRole.Shareholder, CompanyRole.Member,
    ];

    /// <summary>
    /// A structure is never deeper than this, counting its top.
    /// </summary>
    public const int MaxLevels = 25;

    /// <summary>Every parent link, id to parent id (null for a top). The basis of every walk here.</summary>
    public async Task<Dictionary<Guid, Guid?>> ParentsAsync(CancellationToken ct = default) =>
        await db.Customers.AsNoTracking()
            .Select(c => new { c.Id, c.ParentCustomerId })
            .ToDictionaryAsync(c => c.Id, c => c.ParentCustomerId, ct);

    /// <summary>
    /// Every id under the given roots by parent links, not counting the roots. A seen-set: two
    /// parents may list the same child and a member never appears twice.
    /// </summary>
    public static async Task<HashSet<Guid>> DescendantsAsync(AppDbContext db, IReadOnlyCollection<Guid> roots, CancellationToken ct = default)
    {
        // The roots start as seen, so a link back to a root never puts it in the result.
        var seen = new HashSet<Guid>(roots);
        var result = new HashSet<Guid>();
        var frontier = roots.ToList();
        // A cycle in the data cannot reach here (the edit checks refuse one), but the walk
        // stops at MaxLevels anyway so a bad write cannot hang it.
        for (var depth = 0; depth < MaxLevels && frontier.Count > 0; depth++)
        {
            var parents = frontier;
            frontier = (await db.Customers.AsNoTracking()
                .Where(c => c.ParentCustomerId != null && parents.Contains(c.ParentCustomerId.Value))
                .Select(c => c.Id).ToListAsync(ct))
                .Where(seen.Add).ToList();
            result.UnionWith(frontier);
        }
        return result;
    }

    /// <summary>
    /// Every company under the roots, reached by parent links and by ownership relations alike,
    /// not counting the roots. Never deeper than MaxLevels.
    /// </summary>
    public static async Task<HashSet<Guid>> StructureMembersAsync(AppDbContext db, IReadOnlyCollection<Guid> roots, CancellationToken ct = default)
    {
        var seen = new HashSet<Guid>(roots);
        var result = new HashSet<Guid>();
        var frontier = roots.ToList();
        // Parent links and ownership links both, one level down each. A cycle in the data
        // cannot reach here (the edit checks refuse one); the walk stops at MaxLevels anyway
        // so a bad write cannot hang it.
        for (var depth = 0; depth < MaxLevels && frontier.Count > 0; depth++)
        {
            var parents = frontier;
            var byParent = await db.Customers.AsNoTracking()
                .Where(c => c.ParentCustomerId != null && parents.Contains(c.ParentCustomerId.Value))
                .Select(c => c.Id).ToListAsync(ct);
            var owned = await OwnershipRelations(db)
                .Where(r => parents.Contains(r.HolderCustomerId))
                .Select(r => r.CustomerId).ToListAsync(ct);
            // Ownership links can reach a company already found by parent links; the seen-set
            // keeps the first arrival, so each company is walked once.
            frontier = byParent.Concat(owned).Where(seen.Add).ToList();
            result.UnionWith(frontier);
        }
        return result;
    }

    /// <summary>How many levels a company occupies, counting itself; 1 for a top. A parent that was deleted ends the count.</summary>
    public static int Depth(Dictionary<Guid, Guid?> parents, Guid id)
    {
        var depth = 1;
        var seen = new HashSet<Guid> { id };
        // The seen-set stops the climb at the first id met again, so broken data gives a finite
        // count instead of an endless loop.
        while (parents.GetValueOrDefault(id) is { } parent && seen.Add(parent))
        {
            depth++;
            id = parent;
        }
        return depth;
    }

    /// <summary>How many levels the deepest chain under a company runs, counting itself; 1 for a bottom.</summary>
    public static int Height(Dictionary<Guid, Guid?> parents, Guid id) => Height(parents, id, [id]);

    private static int Height(Dictionary<Guid, Guid?> parents, Guid id, HashSet<Guid> seen)
    {
        var height = 1;
        // This scans every link for each company it visits, so the cost grows with the number of
        // companies times the size of the subtree.
        foreach (var child in parents.Where(p => p.Value == id).Select(p => p.Key))
            if (seen.Add(child))
                height = Math.Max(height, 1 + Height(parents, child, seen));
        return height;
    }

    /// <summary>Whether a company sits at or below another in the parent links.</summary>
    public static bool IsWithin(Dictionary<Guid, Guid?> parents, Guid id, Guid ancestor)
    {
        var seen = new HashSet<Guid>();
        Guid? at = id;
        // A missing parent or a repeated id ends the climb with false.
        while (at is { } current && seen.Add(current))
        {
            if (current == ancestor)
                return true;
            at = parents.GetValueOrDefault(current);
        }
        return false;
    }

    /// <summary>Why a company may not take a parent (a reason to show), or null when it may.</summary>
    public string? CheckParent(Dictionary<Guid, Guid?> parents, Guid companyId, Guid parentId, string companyName, string parentName)
    {
        if (parentId == companyId)
            return L["A company can't be its own parent."];
        // The loop test asks whether the new parent already sits at or under the company; if it
        // does, the new link would close a ring.
        if (IsWithin(parents, parentId, companyId))
            return L["{0} is part of the structure of {1}. Moving {1} under it would make a loop.", parentName, companyName];
        // A move stacks the company's whole chain under the parent's position. Example: parent at
        // depth 20 and a company whose deepest chain runs 6 levels gives 26, which is over 25 and
        // refused.
        if (Depth(parents, parentId) + Height(parents, companyId) > MaxLevels)
            return L["Moving {0} under {1} would make the structure deeper than {2} levels.", companyName, parentName, MaxLevels];
        return null;
    }

    /// <summary>
    /// Moves a company under a parent company with a share, or lifts it out (no parent).
    /// Checked here: both companies exist, the structure guard's link rules, no loop, not
    /// deeper than MaxLevels, and the share is a number from 0 to 100 with at most two decimals.
    /// Saves one change, one audit entry and a notice to each account manager involved (Notifier).
    /// </summary>
    public async Task<GroupMoveResult> MoveAsync(Guid companyId, Guid? parentId, decimal? share, CancellationToken ct = default)
    {
        var company = await db.Customers.SingleOrDefaultAsync(c => c.Id == companyId, ct);
        if (company is null)
            return GroupMoveResult.Refused(companyId, L["This company no longer exists."]);
        // The share is checked before any parent lookup, so a bad share is refused even when the
        // parent no longer exists.
        if (share is { } value && (value < 0 || value > 100 || decimal.Round(value, 2) != value))
            return GroupMoveResult.Refused(companyId, L["The share must be a number from 0 to 100, with at most two decimals."]);

        Customer? parent = null;
        if (parentId is { } pid)
        {
            parent = await db.Customers.SingleOrDefaultAsync(c => c.Id == pid, ct);
            if (parent is null)
                return GroupMoveResult.Refused(companyId, L["The chosen parent company no longer exists."]);
            // The same link rules the company side asks, so a refusal sounds the same
            // wherever it is raised.
            if (await guard.CheckCompanyLinkAsync(pid, companyId, CompanyRole.Shareholder, share, new LinkBeingReplaced(null, true, null, null), ct) is { } reason)
                return GroupMoveResult.Refused(companyId, reason);
            // Own parent, loop and depth.
            if (CheckParent(await ParentsAsync(ct), companyId, pid, company.DisplayName, parent.DisplayName) is { } refusal)
                return GroupMoveResult.Refused(companyId, refusal);
            // This second loop check runs only when the parent really changes, so re-saving the
            // same parent with a new share is not refused by it.
            if (company.ParentCustomerId != pid && await StructureEditor.WouldLoopAsync(db, pid, companyId, ct))
                return GroupMoveResult.Refused(companyId, L["{0} is part of the structure of {1}. Moving {1} under it would make a loop.", parent.DisplayName, company.DisplayName]);
        }
        else if (share is not null)
        {
            // A share without a parent is refused, so the stored share is null whenever the parent
            // is null.
            return GroupMoveResult.Refused(companyId, L["A share needs a parent company."]);
        }

        var previousParentId = company.ParentCustomerId;
        var previousShare = company.ParentSharePercent;
        // A call that repeats the current parent and share saves nothing, writes no audit entry
        // and sends no notice; the last value in the result tells the caller nothing was written.
        if (previousParentId == parentId && previousShare == share)
            return new GroupMoveResult(true, L["Nothing changed."], companyId, previousParentId, previousShare, false);

        // The old parent is loaded only when the company is leaving it, so a share change keeps
        // its account manager out of the notice list.
        var oldParent = previousParentId is { } old && old != parentId
            ? await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == old, ct) : null;

        // A new parent clears the director flag.
        if (company.ParentCustomerId != parentId)
            company.ParentIsDirector = false;
        company.ParentCustomerId = parentId;
        company.ParentSharePercent = share;

        var lines = new List<string>();
        string message, summary;
        if (parent is null)
        {
            audit.Add("group.unlinked", company.Id, "Customer", company.Id.ToString(), new { Previous = company.DisplayName, PreviousParent = oldParent?.DisplayName, PreviousParentId = previousParentId, PreviousShare = previousShare });
            message = L["Took {0} out of its structure.", company.DisplayName];
            summary = "company removed from a structure";
            lines.Add("Previous parent company: " + oldParent?.DisplayName);
        }
        else if (previousParentId != parentId)
        {
            audit.Add("group.linked", company.Id, "Customer", company.Id.ToString(), new { Company = company.DisplayName, Parent = parent.DisplayName, parent.Id, share, PreviousParent = oldParent?.DisplayName });
            message = L["Moved {0} under {1}.", company.DisplayName, parent.DisplayName];
            summary = "company moved into a structure";
            lines.Add("Parent company: " + parent.DisplayName);
            if (share is { } given)
                lines.Add("Share: " + given.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " %");
            if (oldParent is not null)
                lines.Add("Previous parent company: " + oldParent.DisplayName);
        }
        else
        {
            audit.Add("group.share_changed", company.Id, "Customer", company.Id.ToString(), new { Company = company.DisplayName, Parent = parent.DisplayName, Previous = previousShare, Share = share });
            message = share is { } given
                ? L["Share of {0} in {1} set to {2}.", parent.DisplayName, company.DisplayName, FormatShare(given)]
                : L["Share of {0} in {1} cleared.", parent.DisplayName, company.DisplayName];
            summary = "share in a structure company changed";
            lines.Add("Parent company: " + parent.DisplayName);
            // The invariant culture and "-" for no share keep the notice text the same whatever
            // culture the request runs in.
            lines.Add("Share: '" + Plain(previousShare) + "' -> '" + Plain(share) + "'");
        }
        lines.Add("Files, portal access and the advisor stay as they were.");

        // Company, new parent and old parent may share an account manager; Distinct sends that
        // person one notice, and OfType drops the missing ones.
        foreach (var manager in new[] { company.AccountManagerId, parent?.AccountManagerId, oldParent?.AccountManagerId }.OfType<Guid>().Distinct())
            await notifier.QueueAsync(company, manager, summary, lines, ct);

        // Audit entries and queued notices are added before the save, so they are written together
        // with the link change in this one save.
        await db.SaveChangesAsync(ct);
        return new GroupMoveResult(true, message, companyId, previousParentId, previousShare, true);
    }

    /// <summary>The share as the staff and the portal see it: "20 %", "12.5 %"; at most two decimals.</summary>
    public static string FormatShare(decimal share) => share.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + " %";

    /// <summary>
    /// Reads a share as typed: empty is no share; "5", "5.5", "5%" and "5,5" are accepted;
    /// below 0, above 100 and more than two decimals are refused. The result carries two decimals.
    /// </summary>
    public static bool TryParseShare(string? input, out decimal? share)
    {
        share = null;
        // Only a trailing percent sign is dropped and a comma becomes a point, so "5,5 %" reads as
        // 5.5. AllowDecimalPoint takes no sign, so "-5" fails to parse rather than reaching the
        // range check.
        var text = (input ?? "").Trim().TrimEnd('%').Trim().Replace(',', '.');
        if (text.Length == 0)
            return true;
        // Anything parsed that needs rounding to fit two decimals is refused rather than rounded:
        // "12.345" fails, "12.34" passes.
        if (!decimal.TryParse(text, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            || parsed < 0 || parsed > 100 || decimal.Round(parsed, 2) != parsed)
            return false;
        // The round leaves the value alone, since it already has at most two decimals; adding
        // 0.00m sets the scale to at least two, so "5" is stored as 5.00 and "5.5" as 5.50.
        share = decimal.Round(parsed, 2) + 0.00m;
        return true;
    }

    /// <summary>
    /// Sets the kind of structure a company heads. False when the kind is unknown or the
    /// company no longer exists.
    /// </summary>
    public async Task<bool> SetKindAsync(Guid companyId, StructureKind kind, CancellationToken ct = default)
    {
        // An undefined enum value, such as a cast number, is refused before any lookup.
        if (!Enum.IsDefined(kind) || await db.Customers.SingleOrDefaultAsync(c => c.Id == companyId, ct) is not { } company)
            return false;
        // Setting the kind a company already has writes nothing and adds no audit entry, yet still
        // counts as success.
        if (company.StructureKind == kind)
            return true;
        audit.Add("group.kind_changed", company.Id, "Customer", company.Id.ToString(),
            new { company.DisplayName, Was = company.StructureKind.ToString(), Set = kind.ToString() });
        company.StructureKind = kind;
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>Whether a legal form may carry companies: a sole proprietorship or a private individual may not.</summary>
    public static bool CanOwnCompanies(LegalForm form) =>
        form is not (LegalForm.SoleProprietorship or LegalForm.PrivateIndividual);

    /// <summary>
    /// Sets or changes a certificate holding: the holder holds certificates issued by the STAK,
    /// with a share, or null when the share is not known. Returns a reason to show when the
    /// holding is refused, or null when it was saved.
    /// </summary>
    public async Task<string?> SetCertificateHolderAsync(Guid stakId, Guid holderId, decimal? share, CancellationToken ct = default)
    {
        var stak = await db.Customers.Include(c => c.Profile).SingleOrDefaultAsync(c => c.Id == stakId, ct);
        var holder = await db.Customers.Include(c => c.Profile).SingleOrDefaultAsync(c => c.Id == holderId, ct);
        if (stak is null || holder is null)
            return L["Company not found."];
        if (stakId == holderId)
            return L["A company cannot hold its own certificates."];
        // The form is read from the company, not from the choice in the page.
        if (stak.Profile?.LegalForm is not (LegalForm.Foundation or LegalForm.StichtingAdministratiekantoor))
            return L["Only a STAK (a stichting) issues certificates."];
        // The link rules for a certificate holding, asked by the structure guard.
        if (await guard.CheckCertificateAsync(holderId, stakId, share, ct: ct) is { } refusal)
            return refusal;
        // A holding is keyed by the STAK and holder pair, so setting it again updates the share
        // instead of adding a second row.
        var holding = await db.CompanyCertificateHoldings
            .SingleOrDefaultAsync(h => h.StakCustomerId == stakId && h.HolderCustomerId == holderId, ct);
        var previous = holding?.SharePercent;

        if (holding is null)
        {
            holding = new CompanyCertificateHolding
            {
                Id = Guid.NewGuid(),
                StakCustomerId = stakId,
                HolderCustomerId = holderId,
                CreatedAt = DateTimeOffset.UtcNow
            };
            db.CompanyCertificateHoldings.Add(holding);
        }
        // Null is a valid share here and stands for an unknown share; it also overwrites a known
        // one.
        holding.SharePercent = share;
        audit.Add("group.certificate_holder_set", stakId, "Customer", stakId.ToString(),
            new { Stak = stak.DisplayName, Holder = holder.DisplayName, Previous = Plain(previous), Share = Plain(share) });

        await db.SaveChangesAsync(ct);
        return null;
    }

    public async Task<bool> RemoveCertificateHolderAsync(Guid stakId, Guid holderId, CancellationToken ct = default)
    {
        var holding = await db.CompanyCertificateHoldings
            .Include(h => h.Stak).Include(h => h.Holder)
            .SingleOrDefaultAsync(h => h.StakCustomerId == stakId && h.HolderCustomerId == holderId, ct);
        if (holding is null)
            return false;

        // The audit entry reads the names from the loaded STAK and holder before the row is
        // removed.
        audit.Add("group.certificate_holder_removed", stakId, "Customer", stakId.ToString(),
            new { Stak = holding.Stak.DisplayName, Holder = holding.Holder.DisplayName, Previous = Plain(holding.SharePercent) });
        db.CompanyCertificateHoldings.Remove(holding);
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Shares in audit entries and notices always use the invariant culture, unlike FormatShare,
    /// which follows the current culture.
    /// </summary>
    private static string Plain(decimal? share) => share is { } value ? value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " %" : "-";
}
