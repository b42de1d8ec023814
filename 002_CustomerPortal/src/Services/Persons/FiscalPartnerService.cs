/*
 * Keeps the FiscalPartner flag on person relations in line with FiscalPartnership.Resolve, either
 * for given people or for all relations. Each change is counted and audited, and everything is
 * saved once at the end. A one-time upgrade first marks hand-ticked partner rows for review and
 * then recomputes everything. It then records a setting so it does not run again.
 */
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Persons;

public class FiscalPartnerService(AppDbContext db, AuditLog audit, TimeProvider clock)
{
    /// <summary>
    /// The presence of a setting row with this key means UpgradeOnceAsync has completed.
    /// </summary>
    public const string UpgradeKey = "Upgrades:FiscalPartnerComputed";

    /// <summary>
    /// The UTC date from the injected clock, so tests can fix the day.
    /// </summary>
    public DateOnly Today => DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);

    /// <summary>The recognized pairs among these people, flag set to match. Returns how many
    /// changed. Saves.</summary>
    public async Task<int> RecomputeAsync
        (IEnumerable<Guid> personIds, string? cause = null, CancellationToken ct = default)
    {
        var (partnerships, persons) = await FiscalPartnership.LoadAsync(db, personIds, true, ct);
        var changed = Apply(partnerships, persons, cause);
        await db.SaveChangesAsync(ct);
        return changed;
    }

    /// <summary>Everyone at once.</summary>
    public async Task<int> RecomputeAllAsync(string? cause = null, CancellationToken ct = default)
    {
        // Relations are loaded tracked so the flag changes made by Apply are saved. Persons are
        // read untracked because only their names are used.
        var relations = await db.PersonRelations.ToListAsync(ct);
        var ids = relations.SelectMany(r => new[] { r.PersonId, r.RelatedPersonId }).ToHashSet();
        var persons = await db.Persons.AsNoTracking().Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);

        var changed = Apply(relations, persons, cause);
        await db.SaveChangesAsync(ct);
        return changed;
    }

    private int Apply(
        List<PersonRelation> relations,
        Dictionary<Guid, Person> persons,
        string? cause)
    {
        var changed = 0;
        foreach (var (id, status) in FiscalPartnership.Resolve(relations, persons, Today))
        {
            // Single throws unless exactly one loaded relation has the resolved id.
            var row = relations.Single(x => x.Id == id);
            // Matching rows are skipped, so the count and the audit trail cover real changes only.
            if (row.FiscalPartner == status.IsPartner)
            {
                continue;
            }

            row.FiscalPartner = status.IsPartner;
            changed++;
            // A person missing from the dictionary gives a null name rather than an error.
            audit.Add(
                action: "family.fiscal_partner_changed",
                entityType: nameof(PersonRelation),
                entityId: row.Id.ToString(),
                detail: new
                {
                    person = persons.GetValueOrDefault(row.PersonId)?.DisplayName,
                    kind = row.Kind.ToString(),
                    related = persons.GetValueOrDefault(row.RelatedPersonId)?.DisplayName,
                    nowPartner = row.FiscalPartner,
                    reason = status.Reason.ToString(),
                    condition = status.Condition.ToString(),
                    cause,
                });
        }

        return changed;
    }

    /// <summary>Rows ticked by hand before anything computed them.</summary>
    public async Task UpgradeOnceAsync(CancellationToken ct = default)
    {
        if (await db.Settings.AnyAsync(s => s.Key == UpgradeKey, ct))
        {
            return;
        }

        // This runs before the recompute because the recompute may clear FiscalPartner, and
        // hand-ticked rows could then no longer be found.
        foreach (var r in await db.PersonRelations
            .Where(r => r.Kind == RelationKind.Partner && r.FiscalPartner).ToListAsync(ct))
        {
            // True when no condition other than SameAddress (checked by staff) is set, including when none is set
            // at all.
            if ((r.Conditions & ~CohabitationConditions.SameAddress) == 0)
            {
                r.FiscalCheckNeeded = true;
                audit.Add(
                    action: "family.fiscal_partner_check_needed",
                    entityType: nameof(PersonRelation),
                    entityId: r.Id.ToString(),
                    detail: new
                    {
                        reason = "Ticked by hand without a recorded condition",
                    });
            }
        }

        await db.SaveChangesAsync(ct);
        // If this call or the save below fails, no setting is written, so the next call repeats
        // the whole upgrade.
        await RecomputeAllAsync("upgrade", ct);
        db.Settings.Add(new Setting { Key = UpgradeKey, Value = "1", UpdatedAt = clock.GetUtcNow() });
        await db.SaveChangesAsync(ct);
    }
}
