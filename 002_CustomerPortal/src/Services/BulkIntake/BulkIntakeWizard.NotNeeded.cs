using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.BulkIntake;

public partial class BulkIntakeWizard
{
    // Brings the not-needed box in line with the people decisions. An item whose people
    // are all not needed is set aside there. A not-chosen item whose people are no longer
    // all not needed goes back to the bucket it came from. Returns how many items remain
    // not chosen.
    public async Task<int> ReconcileNotNeededAsync(Guid intakeId, CancellationToken ct)
    {
        var intake = await db.BulkIntakes.AsNoTracking().SingleAsync(b => b.Id == intakeId, ct);
        var (items, people, pathRoot, nameRoot) = await PeopleContextAsync(intake, ct, true);
        var (personByKey, peopleByKey) = PersonIndex(people, items);
        HashSet<Guid> notNeeded = people.Where(r => r.Decision == BulkPersonDecision.NotNeeded)
            .Select(r => r.Id)
            .ToHashSet();

        foreach (BulkIntakeItem item in items)
        {
            IReadOnlyList<Guid> owners = PeopleOf(item, personByKey, peopleByKey, pathRoot, nameRoot);
            // An item with no people is never all not needed, so an empty owner list keeps it in
            // place.
            bool allNotNeeded = owners is { Count: > 0 } && owners.All(notNeeded.Contains);

            // Undo happens only for items this method set aside (Reason is NotChosenReason).
            // Restoring both saved fields and clearing them lets a later pass set the item aside
            // again cleanly.
            if (item.Reason == NotChosenReason && !allNotNeeded)
            {
                // Items with no saved bucket fall back to Doubt and reason "staff".
                item.Bucket = item.SetAsideFrom ?? BulkBucket.Doubt;
                item.Reason = item.SetAsideReason ?? "staff";
                item.SetAsideFrom = null;
                item.SetAsideReason = null;
            }
            else if (allNotNeeded && item.Reason != NotChosenReason && !item.BucketByStaff
                     && item.Bucket != BulkBucket.NotNeeded)
            {
                item.SetAsideFrom = item.Bucket;
                item.SetAsideReason = item.Reason;
                item.Bucket = BulkBucket.NotNeeded;
                item.Reason = NotChosenReason;
                // The person link is dropped when set aside and is not restored on undo.
                item.PersonId = null;
            }
        }

        // One save covers every item changed in the loop.
        await db.SaveChangesAsync(ct);
        return items.Count(i => i.Reason == NotChosenReason);
    }
}
