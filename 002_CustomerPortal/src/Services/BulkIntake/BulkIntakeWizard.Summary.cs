/*
 * Builds a read-only summary of one bulk intake from the database: the customer's display name,
 * the distinct people taken into it, and counts of its items by bucket and status. All queries use
 * AsNoTracking, so nothing gets attached to the context, and they run one after another on the
 * same db context. People are looked up in one batch by the ids of the selected participant rows.
 */
using CustomerPortal.Data;
using CustomerPortal.Services;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.BulkIntake;

public partial class BulkIntakeWizard
{
    public async Task<BulkSummary> SummaryAsync(Data.BulkIntake intake, CancellationToken ct = default)
    {
        // Stays null when the intake has no customer id or no matching customer row;
        // SingleOrDefaultAsync throws if two rows share the id.
        string? customerName = null;
        if (intake.CustomerId is Guid cid)
            customerName = await db.Customers.AsNoTracking()
                .Where(c => c.Id == cid)
                .Select(c => c.DisplayName)
                .SingleOrDefaultAsync(ct);

        // Only rows with a person and a decision of Existing or New count as participants.
        var participants = await db.BulkIntakePersons.AsNoTracking()
            .Where(p => p.BulkIntakeId == intake.Id && p.PersonId != null
                        && (p.Decision == BulkPersonDecision.Existing || p.Decision == BulkPersonDecision.New))
            .ToListAsync(ct);
        // The null-forgiving operator holds because the query filtered out null PersonId;
        // duplicate ids stay here and are collapsed later by DistinctBy.
        var ids = participants.Select(r => r.PersonId!.Value).ToList();
        // A participant whose id has no Persons row is later shown with the name "?".
        var people = await db.Persons.AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.DisplayName, ct);

        // Projects only the columns that the counts and the document pick need, then counts in
        // memory.
        var items = await db.BulkIntakeItems.AsNoTracking()
            .Where(i => i.BulkIntakeId == intake.Id)
            .Select(i => new { i.Bucket, i.Status, i.DocumentType, i.Sequence, i.Id, i.Sha256 })
            .ToListAsync(ct);

        // Totals can overlap, e.g. a Filed item in the Important bucket adds to both the first and
        // the third count; the document id is the lowest-Sequence match or null.
        return new BulkSummary(
            intake.CustomerId,
            customerName,
            participants.DistinctBy(r => r.PersonId).Select(r => (r.PersonId!.Value, people.TryGetValue(r.PersonId.Value, out var n) ? n : "?", true)).ToList(),
            items.Count(i => i.Bucket == BulkBucket.Important && (i.Status == BulkItemStatus.Read || i.Status == BulkItemStatus.Filed)),
            items.Count(i => i.Bucket != BulkBucket.Doubt && i.Status != default),
            items.Count(i => i.Status == BulkItemStatus.Filed),
            items.Count(i => i.Status == BulkItemStatus.FileFailed),
            items.Where(i => i.DocumentType == "kvk-extract" && i.Sha256 != "").OrderBy(i => i.Sequence).Select(i => (Guid?)i.Id).FirstOrDefault(),
            items.Count(i => i.Status == BulkItemStatus.AlreadyInPortal));
    }
}
