/*
 * Reads what the bulk intake wizard shows from the database context. One method returns the
 * intake's Ready and NeedsReview items, its persons, and the linked customer's name and KvK
 * number. The other returns one sorted chip per person. Both methods filter by the intake's Id.
 */
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.BulkIntake;

public partial class BulkIntakeWizard
{
    public async Task<(List<CustomerPortal.Data.BulkIntakeItem> Items, List<CustomerPortal.Data.BulkIntakePerson> Persons, string? CustomerName, string? CustomerKvk)> GetStateAsync(CustomerPortal.Data.BulkIntake intake, bool track, CancellationToken ct)
    {
        var query = db.BulkIntakeItems
            .Where(i => i.BulkIntakeId == intake.Id && (i.Status == BulkIntakeItemStatus.Ready || i.Status == BulkIntakeItemStatus.NeedsReview));
        // With track true, the returned items stay attached to the context, so changes to them can
        // be saved later; persons are always read untracked.
        var items = await (track ? query : query.AsNoTracking()).ToListAsync(ct);
        var persons = await db.BulkIntakePersons.AsNoTracking()
            .Where(p => p.BulkIntakeId == intake.Id).ToListAsync(ct);
        string? name = null, kvk = null;
        // With no CustomerId, name and kvk stay null, and a missing customer row also yields nulls
        // through the ?. reads.
        if (intake.CustomerId is Guid cid)
        {
            var c = await db.Customers.AsNoTracking().Where(c => c.Id == cid)
                .Select(c => new { c.DisplayName, Kvk = c.Profile == null ? null : c.Profile.KvkNumber })
                .SingleOrDefaultAsync(ct);
            name = c?.DisplayName; kvk = c?.Kvk;
        }
        return (items, persons, name, kvk);
    }

    /// <summary>One chip per person: ticked state, files count.</summary>
    public async Task<List<BulkPersonChip>> GetPersonChipsAsync(CustomerPortal.Data.BulkIntake intake, CancellationToken ct)
    {
        var persons = await db.BulkIntakePersons.AsNoTracking()
            .Where(p => p.BulkIntakeId == intake.Id).ToListAsync(ct);
        var candidates = await CandidatesAsync(persons, ct);
        var here = await LinkedHereAsync(intake, ct);
        // Builds one name-key set for each item that has a Subject or PartnerHint, in memory after
        // ToListAsync.
        var keys = (await db.BulkIntakeItems.AsNoTracking()
            .Where(i => i.BulkIntakeId == intake.Id && (i.Subject != null || i.PartnerHint != null))
            .Select(i => new { i.Subject, i.PartnerHint }).ToListAsync(ct))
            .Select(n => NamesOf(n.Subject, n.PartnerHint).Select(BulkIntakeRules.NameKey).ToHashSet())
            .ToList();
        // The second argument is true when the person's CreatedPersonId equals a candidate Id, or
        // when any item's key set gives an Exact match. Chips sort by Ticked, then by Files, both
        // descending, then by name.
        return persons.Select(p => new BulkPersonChip(p,
                candidates.Any(c => c.Id == p.CreatedPersonId) ||
                keys.Any(k => PersonMatch.Match(p, k) == PersonMatch.Confidence.Exact),
                p.PersonAnswered == true))
            .OrderByDescending(c => c.Ticked).ThenByDescending(c => c.Files).ThenBy(c => c.Row.Name)
            .ToList();
    }
}
