using CustomerPortal.Data;

using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// The record of what a bulk intake changed — SDD-023.
///
/// A second kind of memory. <see cref="Data.BulkIntake"/> holds the *form* of
/// the agreement: every page the model wrote, with the reasoning. This is the
/// *result*: every graph node the extractor created or touched while the
/// agreement was pending.
///
/// A list of graph facts, not a diff. The two things that come back from a
/// Revoke are unrelated — the form, so it can be shown again, and the list of
/// nodes whose provenance (SDD-020) this agreement owns, so the Revoke to follow
/// knows which of them no longer have a reason to exist.
/// </summary>
public static class BulkIntakeChanges
{
    /// <summary>The kinds of node this agreement records.</summary>
    public const string Person = "person";
    public const string Role = "role";
    public const string Relation = "relation";
    public const string Company = "company";

    /// <summary>
    /// A claim about a company, made in this agreement on someone's behalf —
    /// "X is a nonprofit commercial trust." Recorded as the claim (kind +
    /// value), never as the resulting flag: the nonprofit *flags* are derived,
    /// but the claim is their provenance (SDD-020) and is exactly what a
    /// Revoke removes.
    /// </summary>
    public const string CompanyRelation = "company_relation";
    public const string Proposal = "proposal";

    /// <summary>
    /// A person's profile details — birth certificate number, birth place,
    /// national ID — that the model wrote. Recorded as the page (field + value)
    /// so the timeline shows them and a Revoke can undo them.
    /// </summary>
    public const string PersonDetails = "person_details";

    /// <summary>
    /// One person's shareholding in one company. Recorded as the page (count
    /// and share class), not as the derived share percentage, so a Revoke can
    /// unwind it exactly as it unwinds a confirmed holding.
    /// </summary>
    public const string RoleShare = "role_share";

    /// <summary>
    /// The date someone became a client of the firm — a row fact rather than a
    /// document fact, and not otherwise recorded, so it is supplied here.
    /// </summary>
    public const string ClientSince = "client_since";

    /// <summary>
    /// A company premises address — the legal one, or the address to file
    /// records at. Kept on the company row rather than on the person, so it is
    /// recorded apart from <see cref="PersonDetails"/>.
    /// </summary>
    public const string Address = "address";

    /// <summary>
    /// Record one change. Written in the same save as whatever graph write it
    /// describes, so the timeline and the data move together or not at all.
    /// </summary>
    /// <remarks>
    /// Intakes that do not track changes record nothing at all — see
    /// <see cref="Data.BulkIntake.TracksChanges"/>.
    /// </remarks>
    public static async Task RecordAsync(
        AppDbContext db, Guid intakeId, string kind, Guid targetId,
        string label, TimeProvider clock,
        string? field = null, string? before = null, string? after = null,
        CancellationToken ct = default)
    {
        // Checked on every call, so a caller may record without first knowing whether this intake
        // tracks changes. When it does not, nothing is added and nothing is saved.
        var tracks = await db.BulkIntakes.AsNoTracking()
            .AnyAsync(b => b.Id == intakeId && b.TracksChanges, ct);
        if (!tracks)
            return;

        // Only added to the context, not saved: the caller's own SaveChangesAsync commits this row
        // together with the graph write it describes.
        db.BulkIntakeChanges.Add(new BulkIntakeChange
        {
            Id = Guid.NewGuid(),
            BulkIntakeId = intakeId,
            Kind = kind,
            TargetId = targetId,
            Label = Clip(label, 300) ?? "",
            Field = Clip(field, 60),
            Before = Clip(before, 500),
            After = Clip(after, 500),
            At = clock.GetUtcNow(),
        });
    }

    /// <summary>
    /// The ids of every role and relation attached to any of these people, as
    /// of now. Captured before a book of business is extracted, so that what
    /// isn't there afterwards is what the agreement created.
    /// </summary>
    public static async Task<HashSet<Guid>> RoleIdsAsync(
        AppDbContext db, IReadOnlyCollection<Guid> personIds, CancellationToken ct = default) =>
        (await db.PersonCompanyRoles.AsNoTracking()
            .Where(r => personIds.Contains(r.PersonId))
            .Select(r => r.Id)
            .ToListAsync(ct))
        .ToHashSet();

    /// <summary>
    /// Automatic relations are left out here and in RecordRelationsAsync alike, so they are never
    /// snapshotted and never recorded. A relation counts when either end is one of these people.
    /// </summary>
    public static async Task<HashSet<Guid>> RelationIdsAsync(
        AppDbContext db, IReadOnlyCollection<Guid> personIds, CancellationToken ct = default) =>
        (await db.PersonRelations.AsNoTracking()
            .Where(r => !r.Automatic
                     && (personIds.Contains(r.PersonId) || personIds.Contains(r.RelatedPersonId)))
            .Select(r => r.Id)
            .ToListAsync(ct))
        .ToHashSet();

    /// <summary>
    /// Record the roles and relations that exist now and didn't before — and
    /// save, so that running out of tokens three units in loses nothing that
    /// was genuinely written. A null set means this reading was not made (the
    /// email journeys, where the extractor runs once per paste) and records
    /// nothing.
    /// </summary>
    public static async Task RecordNewLinksAsync(
        AppDbContext db, Guid intakeId, IReadOnlyCollection<Guid> personIds,
        IReadOnlySet<Guid>? rolesBefore, IReadOnlySet<Guid>? relationsBefore,
        TimeProvider clock, CancellationToken ct = default)
    {
        // A null snapshot means no reading was taken, so that kind of link is skipped. An empty
        // set is different: it means every current link counts as new.
        if (rolesBefore is not null)
            await RecordRolesAsync(db, intakeId, personIds, rolesBefore, clock, ct);

        if (relationsBefore is not null)
            await RecordRelationsAsync(db, intakeId, personIds, relationsBefore, clock, ct);

        // This save also commits any pending graph writes the caller has queued on the same
        // context, not only the change rows added above.
        await db.SaveChangesAsync(ct);
    }

    private static async Task RecordRolesAsync(
        AppDbContext db, Guid intakeId, IReadOnlyCollection<Guid> personIds,
        IReadOnlySet<Guid> rolesBefore, TimeProvider clock, CancellationToken ct)
    {
        // Rereads the same people as RoleIdsAsync, so the before and after sets cover the same
        // population.
        var roles = await db.PersonCompanyRoles.AsNoTracking()
            .Where(r => personIds.Contains(r.PersonId))
            .Select(r => new { r.Id, r.Role, r.Person.DisplayName })
            .ToListAsync(ct);

        // A role counts as new only if its id was absent from the snapshot. A role created and
        // removed between snapshot and now leaves no trace, and one that already existed is never
        // recorded, even if this run touched it.
        foreach (var r in roles.Where(r => !rolesBefore.Contains(r.Id)))
        {
            await RecordAsync(db, intakeId, Role, r.Id, r.DisplayName, clock,
                field: r.Role.ToString(), ct: ct);
        }
    }

    private static async Task RecordRelationsAsync(
        AppDbContext db, Guid intakeId, IReadOnlyCollection<Guid> personIds,
        IReadOnlySet<Guid> relationsBefore, TimeProvider clock, CancellationToken ct)
    {
        // This filter must stay identical to the one in RelationIdsAsync. If the two differ,
        // relations that match only one filter would be reported as new when they are not, or
        // would be missed.
        var relations = await db.PersonRelations.AsNoTracking()
            .Where(r => !r.Automatic
                     && (personIds.Contains(r.PersonId) || personIds.Contains(r.RelatedPersonId)))
            .Select(r => new { r.Id, r.Kind, A = r.Person.DisplayName,
                B = r.RelatedPerson.DisplayName })
            .ToListAsync(ct);

        // The label joins both display names in stored order, for example "Ann – Bob". The same
        // pair seen from the other side is still one row with one id, so it is recorded once.
        foreach (var r in relations.Where(r => !relationsBefore.Contains(r.Id)))
        {
            await RecordAsync(db, intakeId, Relation, r.Id,
                $"{r.A} – {r.B}", clock, field: r.Kind.ToString(), ct: ct);
        }
    }

    /// <summary>
    /// Cuts to the first max characters. For example, a 520-character value with max 500 keeps 500
    /// characters. Null passes through unchanged, so optional columns stay null.
    /// </summary>
    private static string? Clip(string? value, int max) =>
        value is null || value.Length <= max ? value : value[..max];
}
