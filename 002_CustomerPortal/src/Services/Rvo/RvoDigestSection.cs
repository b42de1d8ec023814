using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Rvo;

/// <summary>
/// Email-digest section: groups every active <c>RvoMatch</c> first matched within
/// the given window for an advisor's active customers by <c>RvoScheme</c>. Schemes
/// with the most companies come first, then by title; companies are sorted by name.
/// Returns an empty list when the mail toggle is off or RVO itself is disabled —
/// the caller then *omits* the digest rather than sending a content-free one.
/// </summary>
public sealed record RvoDigestItem(RvoScheme Scheme,
                                   IReadOnlyList<(Guid Id, string DisplayName, string? Reasons)> Companies);

public class RvoDigestSection
{
    private readonly AppDbContext db;
    private readonly RvoSettingsStore store;

    public RvoDigestSection(AppDbContext db, RvoSettingsStore store)
    {
        this.db = db;
        this.store = store;
    }

    public async Task<List<RvoDigestItem>> ComposeAsync(
        Guid advisorId, DateTimeOffset since, DateTimeOffset until,
        CancellationToken ct = default)
    {
        var settings = await store.GetAsync(ct);
        // The caller omits the section when this list is empty.
        if (!settings.Enabled || !settings.MailEnabled)
            return new List<RvoDigestItem>();

        // Half-open window (since, until]: a match stamped exactly at a boundary lands in only one
        // of two back-to-back digests. Both the match flags and the customer's status must be
        // active.
        var rows = await (from m in db.RvoMatches.AsNoTracking()
                          join c in db.Customers.AsNoTracking() on m.CustomerId equals c.Id
                          where m.Active
                             && m.Status == RvoMatchStatus.New
                             && m.FirstMatchedAt > since && m.FirstMatchedAt <= until
                             && c.AccountManagerId == advisorId
                             && c.Status == CustomerStatus.Active
                          select new { m.Scheme, c.Id, c.DisplayName, m.Reasons })
                         .ToListAsync(ct);

        // Grouping by scheme Id rather than the Scheme object keeps one group per scheme even when
        // rows carry separate instances; the first row's instance stands for the group.
        return rows.GroupBy(r => r.Scheme.Id)
                   .Select(g => new RvoDigestItem(
                       g.First().Scheme,
                       g.Select(r => (r.Id, r.DisplayName, r.Reasons))
                        .OrderBy(r => r.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                        .ToList()))
                   .OrderByDescending(i => i.Companies.Count)
                   .ThenBy(i => i.Scheme.Title, StringComparer.CurrentCultureIgnoreCase)
                   .ToList();
    }
}
