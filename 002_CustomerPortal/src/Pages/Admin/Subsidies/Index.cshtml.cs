/*
 * Lists the active subsidy-scheme matches of active customers visible to the signed-in staff
 * member, grouped per scheme, and lets staff change a match's status. The GET handler filters
 * matches by scope and status in the database, then groups and scores them in memory, reloads full
 * match and scheme entities for the shown schemes only, and builds the page's groups. The POST
 * handler updates one match, writes an audit entry and redirects back.
 */
using System.Linq.Expressions;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.Rvo;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Subsidies;

public class IndexModel(
    AppDbContext db,
    RvoSettingsStore store,
    AuditLog audit,
    TimeProvider clock,
    IStringLocalizer<SharedResource> L)
    : PageModel
{
    #region Constants

    public const int PageSize = 50;
    public const int CompaniesPerScheme = 100;

    #endregion

    #region Properties

    /// <summary>
    /// Comes from the query string on GET; null or any unrecognised value falls to the default
    /// branch below and shows only new matches.
    /// </summary>
    [BindProperty(SupportsGet = true)]
    public string? Show { get; set; }

    public bool SeesAll { get; private set; }
    public RvoSettings Settings { get; private set; } = new();
    public List<SchemeGroup> Schemes { get; private set; } = [];
    public int Total { get; private set; }
    public int SchemeTotal { get; private set; }

    #endregion

    #region Methods

    /// <summary>
    /// Loads the active matches of enabled companies in the user's scope with the chosen status, groups them
    /// per scheme (number of companies and best score, ordered by count and then score) and shows the first
    /// <see cref="PageSize"/> schemes, each with at most <see cref="CompaniesPerScheme"/> companies.
    /// </summary>
    public async Task OnGetAsync(CancellationToken ct)
    {
        Settings = await store.GetAsync(ct);
        var me = await HttpContext.RequestServices.GetRequiredService<StaffScopes>().ForAsync(User, ct);
        SeesAll = me.SeesAll;
        // Null when the user sees all customers; the filter then short-circuits on SeesAll and
        // never compares the manager id.
        var managerId = me.SeesAll ? (Guid?)null : me.AccountManagerId;

        var joined = db.RvoMatches.AsNoTracking().Join(db.Customers.AsNoTracking(),
            m => m.CustomerId,
            c => c.Id,
            (m, c) => new { m, c })
            .Where(x => x.m.Active && x.c.Status == CustomerStatus.Active && (SeesAll || x.c.AccountManagerId == managerId));

        var rows = joined.Select(x => new
        {
            x.m,
            Scheme = x.m.Scheme!,
            x.c.DisplayName,
        });
        rows = Show switch
        {
            "discussed" => rows.Where(x => x.m.Status == RvoMatchStatus.Discussed),
            "not-relevant" => rows.Where(x => x.m.Status == RvoMatchStatus.NotRelevant),
            "all" => rows,
            _ => rows.Where(x => x.m.Status == RvoMatchStatus.New),
        };

        var base_ = rows.Select(x => new { x.m.Id, x.m.SchemeId, x.DisplayName, x.m.Reasons });
        // The filtered rows are loaded into memory so RvoMatching.ScoreOf can be applied to each
        // row's reasons while grouping.
        var flat = await base_.ToListAsync(ct);
        Total = flat.Count;
        // Orders by match count, then best score; e.g. A (3 matches, best 40), B (3, best 70) and
        // C (5, best 10) come out as C, B, A.
        var schemeGroups = flat.GroupBy(r => r.SchemeId)
            .Select(g => (SchemeId: g.Key, Count: g.Count(), BestScore: g.Max(r => RvoMatching.ScoreOf(r.Reasons))))
            .OrderByDescending(g => g.Count).ThenByDescending(g => g.BestScore).ToList();
        SchemeTotal = schemeGroups.Count;
        var shown = schemeGroups.Take(PageSize).ToList();

        var schemeIds = shown.Select(g => g.SchemeId).ToList();
        var schemes = await db.RvoSchemes.AsNoTracking()
            .Where(s => schemeIds.Contains(s.Id)).ToDictionaryAsync(s => s.Id, ct);
        // Full match entities are fetched only for the schemes on this page, not for every
        // filtered row.
        var matchIds = flat.Where(r => schemeIds.Contains(r.SchemeId)).Select(r => r.Id).ToList();
        var matches = await db.RvoMatches.AsNoTracking().Where(m => matchIds.Contains(m.Id)).ToDictionaryAsync(m => m.Id, ct);
        var names = flat.ToDictionary(r => r.Id, r => r.DisplayName);
        // Schemes absent from the dictionary are dropped, so Schemes can be shorter than PageSize;
        // Count keeps the full number of matches while Rows is cut to CompaniesPerScheme, sorted
        // by score and then company name ignoring case.
        Schemes = shown.Where(g => schemes.ContainsKey(g.SchemeId)).Select(g => new SchemeGroup(
                schemes[g.SchemeId], g.Count, g.BestScore,
                matches.Values.Where(m => m.SchemeId == g.SchemeId)
                    .Select(m => new Row(m, names[m.Id], RvoMatching.ScoreOf(m.Reasons)))
                    .OrderByDescending(x => x.Score).ThenBy(x => x.Company, StringComparer.CurrentCultureIgnoreCase)
                    .Take(CompaniesPerScheme).ToList()))
            .ToList();
    }

    public async Task<IActionResult> OnPostMarkAsync(Guid matchId, RvoMatchStatus status, string? returnUrl, CancellationToken ct)
    {
        var match = await db.RvoMatches.Include(m => m.Scheme).SingleOrDefaultAsync(m => m.Id == matchId, ct);
        // A missing match, a status value outside the enum and a customer the user may not manage
        // all give the same NotFound response.
        if (match is null
            || !Enum.IsDefined(status)
            || !await HttpContext.RequestServices.GetRequiredService<StaffScopes>().MayManageCustomerAsync(User, match.CustomerId, ct))
            return NotFound();
        // Setting the current status again writes no audit entry and saves nothing, yet still
        // reports success.
        if (match.Status != status)
        {
            var oldStatus = match.Status;
            match.Status = status;
            match.StatusChangedAt = clock.GetUtcNow();
            match.StatusChangedBy = User.Identity?.Name;
            // The entry is filed under the customer and records the scheme's title and identifier
            // with both the old and the new status.
            audit.Add("rvo.match_status_changed", null, nameof(Customer), match.CustomerId.ToString(), new { scheme = match.Scheme?.Title, rvoId = match.Scheme?.RvoId, status = oldStatus.ToString(), to = status.ToString() }, null, null);
            await db.SaveChangesAsync(ct);
        }
        TempData["Message"] = L["Saved."].Value;
        // Only a non-empty local return URL is followed; anything else redirects to this page.
        return string.IsNullOrEmpty(returnUrl) || !Url.IsLocalUrl(returnUrl) ? RedirectToPage() : LocalRedirect(returnUrl);
    }

    /// <summary>
    /// Score is computed from the match's reasons with the same RvoMatching.ScoreOf used for
    /// BestScore.
    /// </summary>
    public sealed record Row(RvoMatch Match, string Company, int Score);
    /// <summary>Scheme with the number of matching companies (<see cref="Count"/>), the best score among those (<see cref="BestScore"/>) and the companies' rows, capped at <see cref="CompaniesPerScheme"/>.</summary>
    public sealed record SchemeGroup(RvoScheme Scheme, int Count, int BestScore, IReadOnlyList<Row> Rows);

    #endregion
}
