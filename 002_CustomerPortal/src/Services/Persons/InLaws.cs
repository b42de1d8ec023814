using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// Derives parents-in-law and siblings-in-law from someone's union record.
///
/// Deriving rather than storing directly is the whole trick: the union history is the source
/// of truth, so a new marriage, a divorce or a remarriage all settle on the next recalculate,
/// and two links that imply the same pair don't accrue duplicate in-law edges.
/// </summary>
public static class InLaws
{
    private static bool IsMarriage(RelationKind k) => k is RelationKind.Spouse or RelationKind.Partner
                                                        or RelationKind.FormerSpouse;

    private static bool IsSibling(RelationKind k) => k is RelationKind.Sibling or RelationKind.HalfSibling;

    /// <summary>The kinds this class derives.</summary>
    public static bool IsDerivedKind(RelationKind k)
        => k is RelationKind.InLawSibling or RelationKind.ParentInLawOf;

    // ==================================================================== pure

    /// <summary>The automatic in-law edges implied by the manually recorded relations.</summary>
    public static System.Collections.Generic.List<DerivedInLaw> Derive(
        System.Collections.Generic.IEnumerable<PersonRelation> relations)
    {
        // Only hand-entered relations feed the derivation, so earlier automatic rows never imply
        // further in-laws.
        var all = relations.Where(r => !r.Automatic).ToList();

        // A couple can be recorded more than once (either direction, or as several kinds); the
        // pair key is ordered so all such rows fold into one marriage. Since is the earliest start
        // only when every row has one, Until the latest end only when every row has ended, so one
        // open row keeps the whole marriage open.
        var marriages = all.Where(r => IsMarriage(r.Kind))
            .GroupBy(r => r.PersonId.CompareTo(r.RelatedPersonId) < 0
                ? (r.PersonId, r.RelatedPersonId) : (r.RelatedPersonId, r.PersonId))
            .Select(g => (
                A: g.Key.Item1, B: g.Key.Item2,
                Since: g.All(r => r.Since is not null) ? g.Min(r => r.Since) : null,
                Until: g.All(r => r.Until is not null) ? g.Max(r => r.Until) : null,
                Ended: g.All(r => r.Until is not null)))
            .ToList();

        // Each person's siblings, in both directions.
        var siblingsOf = all.Where(r => IsSibling(r.Kind))
            .SelectMany(r => new[] { (r.PersonId, r.RelatedPersonId), (r.RelatedPersonId, r.PersonId) })
            .ToLookup(x => x.Item1, x => x.Item2);

        // Each child's parents.
        var parentsOf = all.Where(r => r.Kind == RelationKind.ParentOf)
            .ToLookup(r => r.RelatedPersonId, r => r.PersonId);

        // Keyed by (person, kind, related) so the same pair found through several marriages merges
        // into one edge.
        var found = new Dictionary<(Guid, RelationKind, Guid), DerivedInLaw>();

        foreach (var m in marriages)
            foreach (var (person, spouse) in new[] { (m.A, m.B), (m.B, m.A) })
            {
                // person's spouse's siblings → person's siblings-in-law.
                foreach (var sib in siblingsOf[spouse].Distinct())
                    Put(person, RelationKind.InLawSibling, sib, m);
                // person's spouse's parents → person's parents-in-law.
                foreach (var parent in parentsOf[spouse].Distinct())
                    Put(parent, RelationKind.ParentInLawOf, person, m);
            }

        void Put(Guid person, RelationKind kind, Guid related,
                 (Guid A, Guid B, System.DateOnly? Since, System.DateOnly? Until, bool Ended) c)
        {
            // Skips self-links and the married couple themselves, which can arise when siblings
            // marry each other or a spouse is also recorded as a parent's child.
            if (person == related || person == c.A && related == c.B
                                  || person == c.B && related == c.A) return;
            // In-law siblingship is symmetric; store it once, in canonical order.
            var key = kind == RelationKind.InLawSibling && person.CompareTo(related) > 0
                ? (related, kind, person) : (person, kind, related);

            var nu = new DerivedInLaw(key.Item1, kind, key.Item3, c.Since, c.Until, c.Ended);
            if (found.TryGetValue(key, out var old))
            {
                // Two different spouse-links can yield the same pair: wider window, and
                // "ended" only if every contributing link ended.
                var ended = old.Ended && nu.Ended;
                // Example: links spanning 2001–2005 and 2003–open merge to Since 2001, Until null,
                // Ended false; a null Since on either side leaves the start unknown.
                nu = old with
                {
                    Since = old.Since is null || nu.Since is null ? null : (old.Since < nu.Since ? old.Since : nu.Since),
                    Until = ended ? (old.Until > nu.Until ? old.Until : nu.Until) : null,
                    Ended = ended,
                };
            }
            found[key] = nu;
        }

        return found.Values.ToList();
    }

    // ============================================================ reconcile

    /// <summary>
    /// Reconcile the derived layer against the stored one. Additive plus removal of the
    /// automatic rows themselves — the relations they are derived from are untouched,
    /// so nothing entered by hand is lost.
    /// </summary>
    public static async Task<int> SyncAsync(AppDbContext db, AuditLog audit,
                                            TimeProvider clock, CancellationToken ct = default)
    {
        // Loads every relation, both to derive from and to find stored automatic rows to match or
        // remove.
        var current = await db.PersonRelations.ToListAsync(ct);
        var derived = Derive(current);
        int changes = 0;
        var matched = new HashSet<Guid>();

        foreach (var d in derived)
        {
            bool symmetric = d.Kind == RelationKind.InLawSibling;
            // A sibling-in-law row stored in either order counts as the same edge; parent-in-law
            // rows must match direction.
            var existing = current.FirstOrDefault(r =>
                r.Kind == d.Kind && (
                    r.PersonId == d.PersonId && r.RelatedPersonId == d.RelatedPersonId
                    || symmetric && r.PersonId == d.RelatedPersonId
                                 && r.RelatedPersonId == d.PersonId));

            // A manual row of the same pair and kind is left alone and not marked matched, and no
            // automatic copy is added beside it.
            if (existing is not null && !existing.Automatic)
                continue; // recorded by hand; the derivation stands aside

            if (existing is null)
            {
                var row = new PersonRelation
                {
                    Id = Guid.NewGuid(),
                    PersonId = d.PersonId, RelatedPersonId = d.RelatedPersonId,
                    Kind = d.Kind, Automatic = true,
                    Since = d.Since, Until = d.Until, AutoEnded = d.Ended,
                    CreatedAt = clock.GetUtcNow(), CreatedByName = "portal",
                };
                db.PersonRelations.Add(row);
                // Added to the working list so a later derived edge with the same key finds this
                // row instead of adding a duplicate.
                current.Add(row);
                matched.Add(row.Id);
                audit.Add("family.inlaw_added", entityType: nameof(PersonRelation),
                          entityId: row.Id.ToString(),
                          detail: new
                          {
                              kind = d.Kind.ToString(), person = d.PersonId, related = d.RelatedPersonId,
                              since = d.Since, until = d.Until,
                          });
                changes++;
                continue;
            }

            matched.Add(existing.Id);
            // Unchanged rows produce no audit entry and do not count towards the returned total.
            if (existing.Since == d.Since && existing.Until == d.Until
                && existing.AutoEnded == d.Ended)
                continue;

            existing.Since = d.Since;
            existing.Until = d.Until;
            existing.AutoEnded = d.Ended;
            audit.Add("family.inlaw_updated", entityType: nameof(PersonRelation),
                      entityId: existing.Id.ToString(),
                      detail: new { kind = d.Kind.ToString(), d.Since, d.Until, d.Ended });
            changes++;
        }

        // An automatic row the union record no longer implies.
        foreach (var stale in current.Where(r => r.Automatic && !matched.Contains(r.Id)).ToList())
        {
            db.PersonRelations.Remove(stale);
            audit.Add("family.inlaw_removed", entityType: nameof(PersonRelation),
                      entityId: stale.Id.ToString(),
                      detail: new { kind = stale.Kind.ToString(), stale.PersonId, stale.RelatedPersonId });
            changes++;
        }

        // One save covers every add, update and removal; the return value counts audited changes,
        // not saved rows.
        await db.SaveChangesAsync(ct);
        return changes;
    }
}
