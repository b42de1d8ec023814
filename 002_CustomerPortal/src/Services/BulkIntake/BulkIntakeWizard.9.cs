/*
 * Builds the owner cards for a bulk intake by reading, without tracking, everything each chosen
 * person's card needs and passing it to BulkChips.Card. When no person is chosen it returns an
 * empty list before running the other queries.
 */
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.BulkIntake;

public partial class BulkIntakeWizard
{
    /// <summary>The cards to show: one per person the owner-finder marked as chosen for this intake.</summary>
    public async Task<List<BulkOwnerCard>> BuildCardsAsync(CustomerPortal.Data.BulkIntake intake, CancellationToken ct)
    {
        var rows = await db.BulkIntakePersons.AsNoTracking()
            .Where(p => p.BulkIntakeId == intake.Id && p.Decision != BulkPersonDecision.Dropped && p.Decision != BulkPersonDecision.Pending)
            .OrderBy(p => p.Name)
            .ToListAsync(ct);
        var chosen = rows.Where(r => r.Decision == BulkPersonDecision.Chosen).ToList();
        if (chosen.Count == 0) return new List<BulkOwnerCard>();

        var candidates = await CandidatesAsync(chosen, ct);
        var here = await LinkedHereAsync(intake, ct);
        // Guid.Empty never reaches a query, because both customer-scoped queries run only when
        // CustomerId has a value.
        var cid = intake.CustomerId ?? Guid.Empty;
        // SingleOrDefaultAsync gives the default LegalForm when the customer has no profile and
        // throws if it has more than one.
        var form = intake.CustomerId.HasValue
            ? await db.CompanyProfiles.AsNoTracking().Where(p => p.CustomerId == cid).Select(p => p.LegalForm).SingleOrDefaultAsync(ct)
            : LegalForm.Unknown;
        var files = await db.BulkIntakeItems.AsNoTracking()
            .Where(i => i.BulkIntakeId == intake.Id && (i.Subject != null || i.PartnerHint != null))
            .Select(i => new { i.Subject, i.PartnerHint, i.Evidence }).ToListAsync(ct);
        var kinds = await db.BulkIntakeItems.AsNoTracking()
            .Where(i => i.BulkIntakeId == intake.Id && i.Status != BulkIntakeEntryStatus.Dropped)
            .Select(i => new BulkFileKind(i.FileName, i.DocumentType, i.Year)).ToListAsync(ct);
        // Distinct collapses a person who holds several roles at the same company into one entry.
        var companyPeople = intake.CustomerId.HasValue
            ? await db.PersonCompanyRoles.AsNoTracking().Where(r => r.CustomerId == cid)
                .Select(r => new { r.Person.Id, r.Person.DisplayName }).Distinct().ToListAsync(ct)
            : new();

        // Cards keep the name order from the first query; with no candidate matching
        // ResolvedPersonId, the card receives null.
        return chosen.Select(r => BulkChips.Card(r, candidates.FirstOrDefault(c => c.Id == r.ResolvedPersonId), here, form, files, kinds, companyPeople)).ToList();
    }
}
