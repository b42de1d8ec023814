using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Companies;

/// <summary>
/// The structure page's write paths.
/// </summary>
public partial class StructureEditor
{
    /// <summary>
    /// What a structure key points at, for the rules: a stored company by its id,
    /// or a company box of the draft by its key. Null for a person box, an unknown
    /// key or a key of any other kind.
    /// </summary>
    private async Task<RuleTarget?> RuleTargetAsync(string key, StructureDraft draft, CancellationToken ct)
    {
        var parsed = StructureKeys.Parse(key);
        if (parsed == null)
        {
            return null;
        }
        var (kind, customerId, draftKey) = parsed.Value;
        switch (kind)
        {
            case 'c':
                // No customer with this id gives null, like an unknown key.
                return await Db.Customers
                    .AsNoTracking()
                    .Where(c => c.Id == customerId)
                    .Select(c => new RuleTarget(
                        c.Profile != null ? c.Profile.LegalForm : LegalForm.Unknown,
                        c.DisplayName,
                        c.StructureKind))
                    .SingleOrDefaultAsync(ct);
            case 'd':
                var box = draft.Boxes.FirstOrDefault(b => b.Key == draftKey);
                if (box != null && !box.IsPerson)
                {
                    // The draft label is a localizer key, so the name is in the current culture.
                    return new RuleTarget(box.Form, L[box.Label].Value, box.Kind);
                }
                return null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Set the shares of several lines of a group at once: each line given once,
    /// unchanged lines skipped, lowered shares applied before raised ones. Either
    /// every change is saved or none is; the first refusal rolls the whole batch
    /// back and is reported.
    /// </summary>
    public async Task<Outcome> SetPercentsAsync(Guid anchorId,
        IReadOnlyList<(string EdgeRef, decimal? Percent)> lines, CancellationToken ct)
    {
        var graph = await LoadAsync(anchorId, ct);
        // An empty batch is answered like a missing group.
        if (graph == null || lines.Count == 0)
        {
            return Outcome.Error(L["This line no longer exists."]);
        }

        var changed = new List<(StructureEdge Edge, decimal? Percent)>();
        // A line given twice counts once, with the first percent given for it.
        foreach (var (edgeRef, percent) in lines.DistinctBy(l => l.EdgeRef))
        {
            var edge = graph.Edges.FirstOrDefault(e => e.Ref == edgeRef);
            if (edge == null)
            {
                return Outcome.Error(L["This line no longer exists."]);
            }
            // Skipping unchanged lines keeps them out of both the writes and the audit entry.
            if (edge.Percent != percent)
            {
                changed.Add((edge, percent));
            }
        }
        // Nothing differs, so no transaction is opened and no audit entry is written.
        if (changed.Count == 0)
        {
            return new Outcome(true, L["Saved."], null);
        }

        await using var transaction = await Db.Database.BeginTransactionAsync(ct);
        // Ordered by the change, lowest first, so lowered shares are applied before raised ones
        // and a raise does not meet the old higher values of the others; e.g. 40 to 30 (-10) runs
        // before 20 to 30 (+10).
        foreach (var (edge, percent) in changed.OrderBy(c =>
            c.Percent.GetValueOrDefault() - c.Edge.Percent.GetValueOrDefault()))
        {
            var result = await SetPercentAsync(anchorId, edge.Ref, percent, ct);
            if (!result.Ok)
            {
                await transaction.RollbackAsync(ct);
                // Rolling back the database leaves the entities changed by earlier lines still
                // tracked; clearing them keeps a later save on this context from writing them
                // after all.
                Db.ChangeTracker.Clear();
                return Outcome.Error(L["Nothing was saved: {0}", result.Message]);
            }
        }

        var anchor = await Db.Customers
            .AsNoTracking()
            .Where(c => c.Id == anchorId)
            .Select(c => new { c.Id, c.DisplayName })
            .SingleAsync(ct);
        Log.Add("group.percentages_set", anchor.Id, "Customer", anchor.Id.ToString(),
            new
            {
                anchor.DisplayName,
                Lines = changed.Select(c => new
                {
                    c.Edge.Ref,
                    Holder = graph.Find(c.Edge.From)?.Name,
                    Subject = graph.Find(c.Edge.To)?.Name,
                    Before = c.Edge.Percent,
                    After = c.Percent
                })
            },
            null, null);
        // The audit entry is saved inside the same transaction, so it is committed only together
        // with the new shares.
        await Db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        return new Outcome(true, L["Saved."], null);
    }
}
