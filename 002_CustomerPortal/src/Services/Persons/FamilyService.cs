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

    /// <summary>Whether another family than <paramref name="except"/> already has this name, case aside.</summary>
    public Task<bool> NameInUseAsync(string name, Guid? except = null, CancellationToken ct = default)
    {
        var key = name.Trim().ToLower();
        return db.Families.AnyAsync(f => f.Name.ToLower() == key && f.Id != except, ct);
    }

    /// <summary>A new family with this name.</summary>
    public Task<Family> CreateAsync(string name, CancellationToken ct = default)
        => SaveAsync(null, name, null, null, ct);

    /// <summary>Renames a family; null when it does not exist or the name is taken by another.</summary>
    public async Task<Family?> RenameAsync(Guid id, string name, CancellationToken ct = default)
    {
        var family = await db.Families.AsNoTracking().SingleOrDefaultAsync(f => f.Id == id, ct);
        if (family is null || await NameInUseAsync(name, id, ct)) return null;
        return await SaveAsync(id, name, family.AccountManagerId, family.Notes, ct);
    }

    /// <summary>Saves the changes made to a family loaded through this service.</summary>
    public async Task UpdateAsync(Family family, CancellationToken ct = default)
    {
        family.UpdatedAt = clock.GetUtcNow();
        audit.Add("family.updated", null, "Family", family.Id.ToString(),
            new { family.Name, family.AccountManagerId });
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Records a relation between two people, once per pair and kind. A date left open takes the
    /// default of <see cref="Relations.DefaultSince"/>; an ancestry link that would close a circle
    /// is refused. Returns null on success, otherwise an error message.
    /// </summary>
    public async Task<string?> AddRelationAsync(RelationInput input, CancellationToken ct = default)
    {
        var person = await db.Persons.AsNoTracking().SingleOrDefaultAsync(p => p.Id == input.PersonId, ct);
        var related = await db.Persons.AsNoTracking().SingleOrDefaultAsync(p => p.Id == input.RelatedPersonId, ct);
        if (person is null || related is null || person.Id == related.Id)
            return L["Choose two members of this family."];
        if (!Enum.IsDefined(input.Kind))
            return L["Choose a relation."];
        if (input.Since is { } since && input.Until is { } until && until < since)
            return L["The end date is before the start date."];
        if (await db.PersonRelations.AnyAsync(r => r.Kind == input.Kind
                && ((r.PersonId == person.Id && r.RelatedPersonId == related.Id)
                    || (!Relations.IsDirected(input.Kind) && r.PersonId == related.Id && r.RelatedPersonId == person.Id)), ct))
            return L["{0} already has this relation with {1}.", person.DisplayName, related.DisplayName];
        if (Relations.IsAncestry(input.Kind))
        {
            var ancestry = await db.PersonRelations.AsNoTracking()
                .Where(r => r.Kind == RelationKind.ParentOf || r.Kind == RelationKind.StepParentOf
                    || r.Kind == RelationKind.FosterParentOf || r.Kind == RelationKind.GrandparentOf)
                .Select(r => new { r.PersonId, r.RelatedPersonId }).ToListAsync(ct);
            if (Relations.WouldLoop(person.Id, related.Id, ancestry.Select(a => (a.PersonId, a.RelatedPersonId))))
                return L["{0} cannot be an ancestor of {1}: that would close a circle in the family tree.", person.DisplayName, related.DisplayName];
        }

        var relation = new PersonRelation
        {
            Id = Guid.NewGuid(), PersonId = person.Id, RelatedPersonId = related.Id, Kind = input.Kind,
            Since = input.Since ?? Relations.DefaultSince(input.Kind, person.DateOfBirth, related.DateOfBirth),
            Until = input.Until,
            Description = string.IsNullOrWhiteSpace(input.Description) ? null : input.Description.Trim(),
            Conditions = Relations.CanBeFiscalPartner(input.Kind) && !FiscalPartnership.IsMarriage(input.Kind)
                ? input.Conditions & AllConditions : CohabitationConditions.None,
            CreatedAt = clock.GetUtcNow(), CreatedByName = http.HttpContext?.User.Identity?.Name,
        };
        db.PersonRelations.Add(relation);
        audit.Add("family.relation_added", null, "PersonRelation", relation.Id.ToString(),
            new { Person = person.DisplayName, Kind = relation.Kind.ToString(), Related = related.DisplayName, relation.Since, relation.Until });
        await db.SaveChangesAsync(ct);

        await fiscalPartners.RecomputeAsync([person.Id, related.Id], "relation added", ct);
        await InLaws.SyncAsync(db, audit, clock, ct);
        // A child with both legal parents known may take their nationality.
        if (relation.Kind == RelationKind.ParentOf)
            await childNationality.ApplyAsync([related.Id], "parent added", ct);
        return null;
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
