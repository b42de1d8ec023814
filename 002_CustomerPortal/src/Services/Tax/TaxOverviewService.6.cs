using CustomerPortal.Data;

namespace CustomerPortal.Services.Tax;

using System.Data;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Assembles the tax-overview dashboard from the <see cref="RagDbContext"/> (<c>Documents.Metadata</c>),
/// with no LLM call: the rules are in code, the interpretation in source documents.
/// </summary>
/// <param name="db">Context (portal schema only).</param>
/// <param name="loggerFactory">Factory for the calculation log on that storage context.</param>
public partial class TaxOverviewService(RagDbContext db, ILoggerFactory loggerFactory)
{
    /// <summary>
    /// All children of the customer's persons (child, adopted, foster or step-child relations)
    /// who are younger than 18 on January 1 of the calculated year, or whose birth date is
    /// unknown. For a child with an overview of its own, the box 3 bank, investment and debt
    /// amounts are taken from that overview.
    /// </summary>
    public async Task<List<MinorChildAssets>> GetMinorChildrenAsync(
        Guid customerId, int year, List<TaxOverviewEntry> yearEntries, Guid? partnerId, CancellationToken ct)
    {
        var parentIds = await db.Persons.AsNoTracking()
            .Where(p => p.ClientCustomerId == customerId).Select(p => p.Id).ToListAsync(ct);
        // Without persons for the customer there are no parents to search from; years before 1900
        // also yield an empty list.
        if (parentIds.Count == 0 || year < 1900)
        {
            return [];
        }

        /// <summary>Based on the age of the child on January 1 of the calculated tax year.</summary>
        var jan1 = new DateOnly(year, 1, 1);
        /// <summary>People who are a child of those <paramref name="parentIds"/>.</summary>
        var childIds = await db.PersonRelations.AsNoTracking()
            .Where(r => parentIds.Contains(r.PersonId)
                     && (r.Kind == RelationKind.Child || r.Kind == RelationKind.AdoptedChild
                         || r.Kind == RelationKind.FosterChild || r.Kind == RelationKind.StepChild))
            .Select(r => r.RelatedPersonId)
            .Distinct()
            .ToListAsync(ct);
        var candidates = await db.Persons.AsNoTracking()
            .Where(p => childIds.Contains(p.Id))
            .ToListAsync(ct);
        /// <summary>
        /// Child relations in one call for sole-parent detection (only <i>active</i> ones at the
        /// turn of the year).
        /// </summary>
        var childRelations = await db.PersonRelations.AsNoTracking()
            .Where(r => childIds.Contains(r.RelatedPersonId)
                     && r.Kind == RelationKind.Child
                     && (r.Until == null || r.Until > jan1))
            .Select(r => new { r.PersonId, r.RelatedPersonId })
            .ToListAsync(ct);
        var result = new List<MinorChildAssets>();
        // Unknown birth dates sort last; the name orders children born the same day.
        foreach (var child in candidates.OrderBy(c => c.DateOfBirth ?? DateOnly.MaxValue)
                     .ThenBy(NameOf))
        {
            // A child is minor when born on or before January 1 and not yet 18 then; born
            // 2008-01-01 for year 2026 reaches 18 exactly that day and is skipped. Unknown birth
            // dates are kept and flagged below.
            if (child.DateOfBirth is { } dob && (dob > jan1 || dob.AddYears(18) <= jan1))
            {
                continue;
            }
            // Parents here are limited to plain Child relations still active on January 1, so
            // adopted, foster and step relations never count toward the parent total.
            var parents = childRelations.Where(r => r.RelatedPersonId == child.Id)
                .Select(r => r.PersonId).Distinct().ToList();
            /// <summary>Why sole-parent detection is unclear (no birth date, no parent of the customer, three-plus parents); <c>null</c> when it is clear.</summary>
            string? soleReason =
                child.DateOfBirth == null ? "no-birth-date" :
                !parents.Any(parentIds.Contains) ? "no-parent-authority" :
                parents.Count > 2 ? "parents-unclear" : null;
            decimal bank = 0, invest = 0, debt = 0;
            // Amounts come only from the child's own overview; a child without one, or sharing the
            // customer's own ID, reports zero rather than the customer's figures.
            if (child.ClientCustomerId is { } tfc && tfc != customerId)
            {
                var tf = await BuildAsync(tfc, year, ct: ct);
                bank = tf.In("box3-bank").Sum(r => r.Value);
                invest = tf.Sum("box3-investments", "jan1");
                debt = tf.Sum("box3-debts", "jan1");
            }
            /// <summary>This year's overview entry for the child itself, if any (the 'Tax file' link).</summary>
            var taxFile = yearEntries.LastOrDefault(e => e.PortalCustomerId == child.ClientCustomerId);
            result.Add(new MinorChildAssets(
                child.Id, NameOf(child), child.DateOfBirth,
                bank, invest, debt, parents.Count,
                partnerId is { } pid && parents.Contains(pid),
                taxFile != null, taxFile?.Id, soleReason)
            { NameParts = new ChildNames.Names(
                child.FirstName, child.CallName, child.Initials, child.NamePrefix, child.LastName, NameOf(child)) });
        }
        return result;
    }
}
