using System.Security.Claims;
using CustomerPortal.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Persons;

/// <summary>
/// Which people clutter the client lists, and the rule that decides it. A minor child without a
/// role, a private client or an account is kept on file but hidden in every list of the specific
/// client (HiddenFromLists) until staff show it, because a children's list of ten per family says
/// nothing. The decision is the age on 1 January (DESIGN.md 4.11, the 4.13 follow-up).
/// </summary>
public partial class MinorChildren(AppDbContext db, AuditLog audit, TimeProvider clock,
    IHttpContextAccessor http)
{
    /// <summary>Today's date in UTC, taken from the injected clock.</summary>
    public DateOnly Today() => DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);

    /// <summary>
    /// Whether a tax form and the lists call this person a minor, on the age on 1 January. A
    /// person who has died is never a minor here (see <see cref="PersonNames.Age"/>), so a dead
    /// minor child counts as a gone one, not a hidden one. An unknown date of birth is never a
    /// minor.
    /// </summary>
    public static bool IsMinorForTax(DateOnly? dateOfBirth, DateOnly today, DateOnly? dateOfDeath = null)
        => dateOfDeath == null
           && PersonNames.Age(dateOfBirth, new DateOnly(today.Year, 1, 1)) is { } age && age < 18;

    /// <summary>
    /// Staff choosing whether a minor child is kept off the lists or shown there. Refused for a
    /// person with their own administration: hiding them would do nothing (the filter does not
    /// apply to them) and would only leave a hidden flag behind. Returns false when the person
    /// does not exist.
    /// </summary>
    public async Task<bool> SetHiddenAsync(Guid personId, bool hidden, CancellationToken ct = default)
    {
        // SingleOrDefault throws rather than picking one if two rows share the id. A missing
        // person returns false below, the same answer as a refused hide.
        var person = await db.Persons.SingleOrDefaultAsync(p => p.Id == personId, ct);
        if (person == null) return false;
        // Only hiding is checked against the rule. Showing is always allowed, so staff can bring
        // back anyone, including a person who was hidden under the rule and has since outgrown it.
        if (hidden && !(await WithoutOwnAdministrationAsync([personId], ct)).Contains(personId))
            return false;
        // When the flag already has the wanted value, nothing is stamped, audited or saved, but
        // the call still returns true. Repeated clicks therefore leave no duplicate audit entries.
        if (person.HiddenFromLists != hidden)
        {
            person.HiddenFromLists = hidden;
            person.UpdatedAt = clock.GetUtcNow();
            // This is null outside a request, for example from a background job. The change is
            // then stored without a name.
            person.UpdatedByName = http.HttpContext?.User.Identity?.Name;
            // Staff-only action, so it carries no client id; the person's own name tells the story.
            audit.Add(hidden ? "person.hidden_from_lists" : "person.shown_in_lists", null, "Person",
                person.Id.ToString(), new { person = person.DisplayName,
                    rule = hidden ? "minor child without own administration" : "shown by staff" });
            // The audit entry is added before the save, so it is stored in the same SaveChanges
            // call as the flag change.
            await db.SaveChangesAsync(ct);
        }
        // True means the person is in the requested state, whether or not anything changed.
        return true;
    }

    /// <summary>
    /// These are the relation kinds through which a person counts as someone's parent.
    /// </summary>
    private static readonly RelationKind[] ParentKinds =
        [RelationKind.ParentOf, RelationKind.StepParentOf, RelationKind.FosterParentOf];

    /// <summary>
    /// Of these people, the minor children without an administration of their own: someone's
    /// child, a minor on 1 January (<see cref="IsMinorForTax"/>), and without a company role, a
    /// private client or an account.
    /// </summary>
    public async Task<HashSet<Guid>> WithoutOwnAdministrationAsync(IReadOnlyCollection<Guid> personIds, CancellationToken ct = default)
    {
        var ids = personIds.Distinct().ToList();
        var children = await db.Persons.AsNoTracking()
            .Where(p => ids.Contains(p.Id) && p.ClientCustomerId == null
                && db.PersonRelations.Any(r => r.RelatedPersonId == p.Id && ParentKinds.Contains(r.Kind))
                && !db.PersonCompanyRoles.Any(r => r.PersonId == p.Id)
                && !db.Users.Any(u => u.PersonId == p.Id))
            .Select(p => new { p.Id, p.DateOfBirth, p.DateOfDeath }).ToListAsync(ct);
        var today = Today();
        return children.Where(p => IsMinorForTax(p.DateOfBirth, today, p.DateOfDeath)).Select(p => p.Id).ToHashSet();
    }

    /// <summary>
    /// Puts hidden persons back on the lists who no longer belong among the hidden: they have
    /// their own administration by now, have become an adult, or have died. Returns how many
    /// were shown.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("csharpsquid", "S3267:Loops should be simplified with \"LINQ\" expressions",
        Justification = "The task follows the existing projection style of this login path.")]
    public async Task<int> ShowOutgrownAsync(CancellationToken ct = default)
    {
        // This loads every hidden person in one query. The check below then runs once for the
        // whole set instead of once per person.
        var hidden = await db.Persons.Where(p => p.HiddenFromLists).ToListAsync(ct);
        // Returning early here skips the set query when nobody is hidden.
        if (hidden.Count == 0) return 0;
        // The still set holds the hidden persons who still meet the hiding rule. Anyone missing
        // from it has outgrown the rule.
        var still = await WithoutOwnAdministrationAsync(hidden.Select(p => p.Id).ToList(), ct);
        // This runs in memory against the set from a single query. It avoids one database round
        // trip per person.
        var outgrown = hidden.Where(p => !still.Contains(p.Id)).ToList();
        // The date is taken once, so every person in this run is judged on the same 1 January.
        var today = Today();
        foreach (var p in outgrown)
        {
            // Unlike SetHiddenAsync, this sets no UpdatedByName, because the change is automatic.
            // The audit entry marks it with automatic = true.
            p.HiddenFromLists = false;
            p.UpdatedAt = clock.GetUtcNow();
            // The reason is a best guess, checked in order: not a minor, then died, otherwise own
            // administration. A person who died is not a minor, so died is split out from the
            // adult case. For example, someone born in 2007 is 18 on 1 January 2025, so they are
            // shown as adult on 1 January.
            var reason = !IsMinorForTax(p.DateOfBirth, today, p.DateOfDeath) ? p.DateOfDeath != null ? "died"
                    : "adult on 1 January"
                : "own administration (role, private client or account)";
            // This passes the client id, unlike the staff action, so the automatic change shows up
            // in that client's audit trail.
            audit.Add("person.shown_in_lists", p.ClientCustomerId, "Person", p.Id.ToString(),
                new { person = p.DisplayName, rule = reason, automatic = true });
        }
        // The save happens only when something changed, and it stores every flag and audit entry
        // at once.
        if (outgrown.Count > 0) await db.SaveChangesAsync(ct);
        return outgrown.Count;
    }
}
