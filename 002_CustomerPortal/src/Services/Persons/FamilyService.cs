using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// Maintains the bookkeeping layer on top of the synced person data — the family, membership,
/// relations.
/// </summary>
public class FamilyService(
    AppDbContext db,
    AuditLog audit,
    Microsoft.AspNetCore.Http.IHttpContextAccessor http,
    TimeProvider clock,
    FiscalPartnerService fiscalPartners,
    IStringLocalizer<SharedResource> L,
    ChildNationality childNationality)
{
    /// <summary>Creates a family when <paramref name="id"/> is null or unknown, otherwise renames it.</summary>
    public async Task<Family> SaveAsync(
        Guid? id, string name, Guid? accountManagerId, string? notes,
        CancellationToken ct = default)
    {
        // One timestamp serves both CreatedAt and UpdatedAt, so a new family shows equal values.
        var now = clock.GetUtcNow();
        // A null id skips the lookup; an id that matches no row also falls through to creating a
        // family with a fresh id, not the given one.
        var family = id is null ? null : await db.Families.SingleOrDefaultAsync(f => f.Id == id, ct);
        var created = family is null;

        if (family is null)
        {
            family = new Family { Id = Guid.NewGuid(), CreatedAt = now };
            db.Families.Add(family);
        }

        family.Name = name.Trim();
        family.AccountManagerId = accountManagerId;
        // Blank or whitespace-only notes are stored as null rather than an empty string.
        family.Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        family.UpdatedAt = now;

        // The audit entry is added before saving, so it records the new id even on creation; both
        // land in the same SaveChangesAsync.
        audit.Add(created ? "family.created" : "family.updated", null, "Family", family.Id.ToString(),
            new { family.Name, family.AccountManagerId });

        await db.SaveChangesAsync(ct);
        return family;
    }

    /// <summary>
    /// Removing a family removes only the grouping. The PEOPLE stay — they are still clients.
    /// </summary>
    public async Task<bool> DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var family = await db.Families.SingleOrDefaultAsync(f => f.Id == id, ct);
        if (family is null)
        {
            return false;
        }

        db.Families.Remove(family);
        audit.Add("family.deleted", null, "Family", family.Id.ToString(), new { family.Name });
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>Puts a person in a family. Returns null on success, otherwise an error message.</summary>
    public async Task<string?> AddMemberAsync(
        Guid familyId, Guid personId, CancellationToken ct = default)
    {
        // Both lookups are untracked because they are only read for the check and the audit
        // payload; only the new membership row is added.
        var family = await db.Families.AsNoTracking().SingleOrDefaultAsync(f => f.Id == familyId, ct);
        var person = await db.Persons.AsNoTracking().SingleOrDefaultAsync(p => p.Id == personId, ct);

        // An unknown family and an unknown person give the same message.
        if (family is null || person is null)
        {
            return L["Choose a person."];
        }

        // The duplicate check runs before adding, so the same person is not added twice by this
        // call; two concurrent calls can both pass it.
        var exists = await db.FamilyMembers.AnyAsync(
            m => m.FamilyId == familyId && m.PersonId == personId, ct);
        if (exists)
        {
            return L["{0} is in this family already.", person.DisplayName];
        }

        db.FamilyMembers.Add(new FamilyMember
        {
            FamilyId = familyId,
            PersonId = personId,
            AddedAt = clock.GetUtcNow(),
        });

        audit.Add("family.member_added", person.ClientCustomerId, "Family", familyId.ToString(),
            new { family.Name, person.DisplayName, person.Id });

        await db.SaveChangesAsync(ct);
        return null;
    }

    /// <summary>Takes a person out of a family. Their own data is untouched.</summary>
    public async Task<bool> RemoveMemberAsync(
        Guid familyId, Guid personId, CancellationToken ct = default)
    {
        // Person and Family are loaded because the audit payload reads their names after the row
        // is removed.
        var membership = await db.FamilyMembers
            .Include(m => m.Person)
            .Include(m => m.Family)
            .SingleOrDefaultAsync(m => m.FamilyId == familyId && m.PersonId == personId, ct);

        if (membership is null)
        {
            return false;
        }

        db.FamilyMembers.Remove(membership);
        audit.Add("family.member_removed", membership.Person.ClientCustomerId, "Family", familyId.ToString(),
            new { membership.Family.Name, membership.Person.DisplayName, PersonId = personId });
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>Removes a declared relation. An automatic relation is hidden instead of deleted.</summary>
    public async Task<bool> RemoveRelationAsync(Guid relationId, CancellationToken ct = default)
    {
        var relation = await db.PersonRelations
            .Include(r => r.Person)
            .Include(r => r.RelatedPerson)
            .SingleOrDefaultAsync(r => r.Id == relationId, ct);

        if (relation is null)
        {
            return false;
        }

        // The automatic branch returns before the recompute steps, so hiding an in-law changes no
        // partner or inherited status here.
        if (relation.Automatic)
        {
            //An automatic relation is not deleted: it is marked as suppressed, so the row stays.
            relation.Suppressed = true;
            audit.Add("family.inlaw_hidden", null, "PersonRelation", relation.Id.ToString(),
                new
                {
                    Person = relation.Person.DisplayName,
                    Kind = relation.Kind.ToString(),
                    Related = relation.RelatedPerson.DisplayName,
                });
            await db.SaveChangesAsync(ct);
            return true;
        }

        db.PersonRelations.Remove(relation);
        audit.Add("family.relation_removed", null, "PersonRelation", relation.Id.ToString(),
            new
            {
                Person = relation.Person.DisplayName,
                Kind = relation.Kind.ToString(),
                Related = relation.RelatedPerson.DisplayName,
            });
        // Saving comes first so the recompute and sync read the relation as already gone.
        await db.SaveChangesAsync(ct);

        //A fact changed, so the answers it implies change with it.
        await fiscalPartners.RecomputeAsync(new[] { relation.PersonId, relation.RelatedPersonId }, "relation removed", ct);
        //The handed-down-status layer reads the same facts, so it follows them out as well.
        await InLaws.SyncAsync(db, audit, clock, ct);
        return true;
    }

    /// <summary>
    /// Sets the dates, separation and cohabitation conditions of a relation that can be a fiscal
    /// partnership. Returns null on success, otherwise an error message.
    /// </summary>
    public async Task<string?> UpdateFiscalAsync(
        Guid relationId, FiscalInput input, CancellationToken ct = default)
    {
        var relation = await db.PersonRelations.SingleOrDefaultAsync(r => r.Id == relationId, ct);
        // A relation kind that cannot be a fiscal partnership gets the same message as a missing
        // one.
        if (relation is null || !Relations.CanBeFiscalPartner(relation.Kind))
        {
            return L["This relation no longer exists."];
        }

        // The order check runs only when both dates are set; an open start or end passes.
        if (input.Since is { } since && input.Until is { } until && until < since)
        {
            return L["The end date is before the start date."];
        }

        if (!Enum.IsDefined(input.Separation))
        {
            return L["Choose a relation."];
        }

        //Separation and its date are marriage-only inputs; a marriage carries no cohabitation
        //conditions.
        var isMarriage = FiscalPartnership.IsMarriage(relation.Kind);


        // Dates are written for every kind, while separation and conditions depend on whether it
        // is a marriage.
        relation.Since = input.Since;
        relation.Until = input.Until;
        relation.Separation = isMarriage ? input.Separation : FiscalSeparation.None;
        // The separation date is kept only for a marriage with a separation; otherwise any entered
        // date is dropped.
        relation.SeparatedSince = isMarriage && input.Separation != FiscalSeparation.None
            ? input.SeparatedSince
            : null;
        // Bits outside AllConditions are masked off, e.g. an unknown flag in the input is silently
        // ignored.
        relation.Conditions = isMarriage ? CohabitationConditions.None : input.Conditions & AllConditions;
        relation.FiscalWholeYearChoice = input.WholeYearChoice;

        // A shared address alone leaves FiscalCheckNeeded unchanged, and so does clearing all
        // conditions; it is only ever set to false here.
        if (!isMarriage && (relation.Conditions & ~CohabitationConditions.SameAddress) != 0)
        {
            //Any condition beyond a shared address settles the check.
            relation.FiscalCheckNeeded = false;
        }
        else if (isMarriage)
        {
            relation.FiscalCheckNeeded = false;
        }

        audit.Add("family.relation_fiscal_updated", null, "PersonRelation", relation.Id.ToString(),
            new
            {
                Kind = relation.Kind.ToString(),
                relation.Since,
                relation.Until,
                Separation = relation.Separation.ToString(),
                relation.SeparatedSince,
                Conditions = relation.Conditions.ToString(),
                relation.FiscalWholeYearChoice,
            });

        await db.SaveChangesAsync(ct);
        // Both sides of the relation are recomputed, since partner status belongs to each person.
        await fiscalPartners.RecomputeAsync(
            new[] { relation.PersonId, relation.RelatedPersonId }, "fiscal details updated", ct);
        //So the handed-down status follows a corrected date too.
        await InLaws.SyncAsync(db, audit, clock, ct);
        return null;
    }

    /// <summary>
    /// Every cohabitation condition the partnership test knows. Any other bit in the input is
    /// stripped here rather than rejected.
    /// </summary>
    private static readonly CohabitationConditions AllConditions =
        FiscalPartnership.Order.Aggregate(CohabitationConditions.SameAddress, (all, c) => all | c);
}
