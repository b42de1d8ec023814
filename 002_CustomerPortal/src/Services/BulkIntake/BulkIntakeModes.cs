using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// Resolves the wizard mode for a bulk intake: Wizard when the intake addresses a brand-new company
/// (PRD FR-13.15 / PRD-5 modal gate), Roster otherwise. Evaluated once and persisted on the intake so
/// the action page renders the matching FR-13.x flow; an intake that already carries a mode keeps it.
/// </summary>
public static class BulkIntakeModes
{
    public static async Task<BulkIntakeMode> ResolveAsync(AppDbContext db, CustomerPortal.Data.BulkIntake intake, CancellationToken ct = default)
    {
        if (intake.Mode is { } existing) return existing;
        // No customer yet means a new company; nothing is persisted, so a later call with a
        // customer set can still decide.
        if (intake.CustomerId is not { } cid) return BulkIntakeMode.Wizard;
        var mode = await IsExistingCompanyAsync(db, intake, cid, ct)
            ? BulkIntakeMode.AddDocuments
            : BulkIntakeMode.Wizard;
        // Set in memory too so callers holding this instance see the mode without reloading.
        intake.Mode = mode;
        // The Mode == null filter makes the write first-wins: if a concurrent resolve already
        // stored a mode, this update touches no row, so the stored value is never overwritten,
        // though this call still returns its own result.
        await db.BulkIntakes.Where(b => b.Id == intake.Id && b.Mode == null)
            .ExecuteUpdateAsync(s => s.SetProperty(b => b.Mode, mode), ct);
        return mode;
    }

    /// <summary>True when the intake addresses a company that already exists (PRD FR-13.15.2): a
    /// customer created before this intake entered the pipeline that already holds role links, while
    /// the intake has no person decided as existing or new. Brand-new companies — created mid-intake by
    /// the resolve step — never match, so a first ingest runs the wizard.</summary>
    public static async Task<bool> IsExistingCompanyAsync(AppDbContext db, CustomerPortal.Data.BulkIntake intake,
        Guid customerId, CancellationToken ct = default)
    {
        var createdAt = await db.Customers.AsNoTracking().Where(c => c.Id == customerId).Select(c => (DateTimeOffset?)c.CreatedAt).SingleOrDefaultAsync(ct);
        // A missing customer or one created at or after the intake started counts as brand-new, so
        // a company made mid-intake by the resolve step gets the wizard.
        if (createdAt is null || createdAt >= intake.CreatedAt) return false;
        return await db.PersonCompanyRoles.AnyAsync(r => r.CustomerId == customerId, ct)
            && !await db.BulkIntakePersons.AnyAsync(p => p.BulkIntakeId == intake.Id
                && (p.Decision == BulkPersonDecision.Existing || p.Decision == BulkPersonDecision.New), ct);
    }
}
