using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Recognition;

/// <summary>
/// The re-read signal: what a pending re-read of a recognition changed, read off the
/// recognition's own fields <c>RereadChangedAt</c> and <c>RereadChangesJson</c>.
/// </summary>
public static class RereadSignals
{
    /// <summary>
    /// The ids of the customer's tax-overview entries saved before a pending re-read that
    /// changed the type, the year or the entry's own key.
    /// </summary>
    public static async Task<HashSet<Guid>> TaxOverridesAsync(
        AppDbContext db, Guid customerId, CancellationToken ct = default)
    {
        // The customer's recognitions with a pending re-read, with their changes.
        var changed = await db.DocumentRecognitions.AsNoTracking()
            .Where(r => r.CustomerId == customerId && r.RereadChangedAt != null)
            .Select(r => new { r.Id, r.RereadChangedAt, r.RereadChangesJson })
            .ToListAsync(ct);
        // No recognition has a pending re-read, so no entry can be affected and the entry query is
        // skipped.
        if (changed.Count == 0) return new HashSet<Guid>();

        // The entries saved from those recognitions.
        var ids = changed.Select(r => (Guid?)r.Id).ToList();
        // Kind 0 narrows this to one kind of entry; entries of any other kind are never reported
        // here.
        var entries = await db.TaxOverviewEntries.AsNoTracking()
            .Where(e => e.CustomerId == customerId && e.Kind == 0 && ids.Contains(e.RecognitionId))
            .Select(e => new { e.Id, e.RecognitionId, e.FactKey, e.CreatedAt })
            .ToListAsync(ct);
        return entries
            .Where(e =>
            {
                // Recognition ids are distinct, so at most one recognition matches each entry.
                var r = changed.FirstOrDefault(r => r.Id == e.RecognitionId);
                // An entry saved at or after the re-read already reflects it, and a null time
                // compares false, so both are left out.
                if (r == null || !(r.RereadChangedAt > e.CreatedAt)) return false;
                // Only a changed type, a changed year or a change of the entry's own key counts.
                var changes = RecognitionWorker.ReadChanges(r.RereadChangesJson);
                // A null fact key can only be affected through the type or the year.
                return changes.Contains("type") || changes.Contains("year")
                    || (e.FactKey != null && changes.Contains(e.FactKey));
            })
            .Select(e => e.Id).ToHashSet();
    }
}
