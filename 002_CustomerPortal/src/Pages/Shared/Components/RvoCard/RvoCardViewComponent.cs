using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Rvo;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CustomerPortal.Pages.Shared.Components.RvoCard;

/// <summary>
/// The RVO "New detections" dashboard card, but only for staff who can
/// watch the feature at all. Two hard gates, checked in order:
///
/// 1. The feature gate -- no point querying for a feature nobody can use,
///                        and the card stays invisible wherever it's off.
/// 2. The same scope check the pages themselves use (StaffScopes.ForAsync),
///    which excludes customers outside the viewer's portfolio, so the
///    card's count and its top schemes come out of the scoped set of rows,
///    not an unscoped tally.
///
/// Non-staff, feature-off, or scope-less: renders nothing. A staff member
/// with no detections in the window gets no card either.
/// </summary>
public class RvoCardViewComponent : ViewComponent
{
    private AppDbContext Db { get; }
    private RvoSettingsStore Store { get; }
    private TimeProvider Clock { get; }

    /// <summary>Look-back window in days -- the product's single use case
    /// ("show me what was detected recently"), not a user preference.</summary>
    public const int Days = 14;

    /// <summary>Enough rows for five scheme lines in practice without paying
    /// to render or query the full list.</summary>
    public const int Top = 5;

    public RvoCardViewComponent(AppDbContext db, RvoSettingsStore store, TimeProvider clock)
    {
        Db = db;
        Store = store;
        Clock = clock;
    }

    public async Task<IViewComponentResult> InvokeAsync()
    {
        var ct = HttpContext.RequestAborted;
        var settings = await Store.GetAsync(ct);
        // The settings are checked before any scope lookup or query runs.
        if (!settings.Enabled)
            return Content("");

        var principal = HttpContext.User;
        var scope = await HttpContext.RequestServices
            .GetRequiredService<StaffScopes>().ForAsync(principal, ct);
        var seesAll = scope.SeesAll;
        var managerId = seesAll ? null : scope.AccountManagerId;
        // A viewer who cannot see everything and has no account-manager id has no portfolio to
        // filter by, so nothing is rendered.
        if (!seesAll && managerId is null)
            return Content("");

        // Days are taken from the current UTC instant, not from midnight, so the window moves with
        // every request.
        var since = Clock.GetUtcNow().AddDays(-Days);

        var rows = await (from m in Db.RvoMatches.AsNoTracking()
                          join c in Db.Customers.AsNoTracking() on m.CustomerId equals c.Id
                          where m.Active
                             && m.Status == RvoMatchStatus.New
                             && m.FirstMatchedAt >= since
                             && c.Status == CustomerStatus.Active
                             && (seesAll || c.AccountManagerId == managerId)
                          select new { m.SchemeId, m.CustomerId, m.FirstMatchedAt })
                         .ToListAsync(ct);

        // Returning empty content means an empty window shows no card at all, rather than a card
        // showing zeros.
        if (rows.Count == 0)
            return Content("");

        // Schemes are ranked by their newest detection, and ties go to the scheme with more
        // detections. Three schemes last seen on the same day with 4, 2 and 7 detections are
        // listed 7, 4, 2.
        var newest = rows.GroupBy(r => r.SchemeId)
                         .OrderByDescending(g => g.Max(r => r.FirstMatchedAt))
                         .ThenByDescending(g => g.Count())
                         .Take(Top)
                         .Select(g => new { g.Key, Companies = g.Count() })
                         .ToList();

        // Schemes that can no longer be found drop out of the card's list
        // while staying in its counts.
        var ids = newest.Select(t => t.Key).ToList();
        // Only the scheme ids that made the top list are loaded, so this query returns at most Top
        // rows, whatever the number of detections.
        var schemes = await Db.RvoSchemes.AsNoTracking()
                              .Where(s => ids.Contains(s.Id))
                              .ToDictionaryAsync(s => s.Id, ct);

        // Matches counts detections, and Companies counts distinct customers. One customer hit by
        // three schemes adds 3 to Matches and 1 to Companies.
        return View(new CardModel(
            Matches: rows.Count,
            Companies: rows.Select(r => r.CustomerId).Distinct().Count(),
            Newest: newest
                .Where(t => schemes.ContainsKey(t.Key))
                .Select(t => new SchemeCount(schemes[t.Key], t.Companies))
                .ToList()));
    }

    public sealed record SchemeCount(RvoScheme Scheme, int Companies);

    public sealed record CardModel(
        int Matches,
        int Companies,
        IReadOnlyList<SchemeCount> Newest);
}
