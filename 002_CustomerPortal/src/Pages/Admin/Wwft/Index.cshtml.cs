/*
 * Builds the WWFT monitor for an admin page from the customers the viewer may see, leaving out
 * archived and structure-only ones and optionally filtering by name or KvK number. Their WWFT
 * files, possible sanctions hits and submitted questionnaires are fetched in three queries keyed
 * by customer id and joined in memory into Row records. Tile counts are taken before the Show
 * filter, so they cover every visible customer. The rows are then filtered, sorted worst-first and
 * cut to a limit.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.Lists;
using CustomerPortal.Services.Wwft;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Pages.Admin.Wwft;

/// <summary>
/// De WWFT monitor — dossierstatus, risico's, toetsingsdata en treffers voor de hele portefeuille.
/// </summary>
public class IndexModel(AppDbContext db, WwftService wwft, WwftSettingsStore settings) : PageModel
{
    /// <summary>Wat de tabel laat zien. Eén tegel tegelijk.</summary>
    [BindProperty(SupportsGet = true)]
    public string? Show { get; set; }

    /// <summary>Zoekterm; vindt op naam en KvK-nummer.</summary>
    [BindProperty(SupportsGet = true)]
    public string? Search { get; set; }

    /// <summary>
    /// Requested row cap, read from the lowercase limit query key and passed through
    /// ListSearch.Limit before use.
    /// </summary>
    [BindProperty(SupportsGet = true, Name = "limit")]
    public int? Limit { get; set; }
    /// <summary>
    /// Holds the shown count, the matched count and the applied limit, as set at the end of
    /// OnGetAsync.
    /// </summary>
    public ListWindow Window { get; private set; } = new(0, 0, 50);

    /// <summary>Wat op deze pagina staat.</summary>
    public List<Row> Rows { get; private set; } = [];

    /// <summary>
    /// Statuses with no rows get no key.
    /// </summary>
    public Dictionary<WwftStatus, int> Counts { get; private set; } = [];
    public int HighRiskCount { get; private set; }
    public int OpenHitCount { get; private set; }

    /// <summary>
    /// Assigned in OnGetAsync, so reading it or Regime before then throws.
    /// </summary>
    public WwftSettings Settings { get; private set; } = null!;

    /// <summary>De dag waarop alles is beoordeeld.</summary>
    public DateOnly Today { get; private set; }

    /// <summary>Welk kader vandaag geldt.</summary>
    public ComplianceRegime Regime => Settings.Regime(Today);

    public async Task OnGetAsync()
    {
        var viewer = await wwft.ViewerAsync(User);
        Today = wwft.Today();

        Settings = await settings.GetAsync();

        var form = $"{Request.Scheme}://{Request.Host}{Request.PathBase}";

        var customers = wwft.Visible(viewer).AsNoTracking()
            .Where(c => c.Status != CustomerStatus.Archived && c.Status != CustomerStatus.StructureOnly);
        if (!string.IsNullOrWhiteSpace(Search))
        {
            var like = ListSearch.Pattern(Search);
            // Names are compared through AppDbContext.Fold, and KvK numbers only where a profile
            // and number exist. Backslash is the escape character for the pattern.
            customers = customers.Where(c => EF.Functions.Like(AppDbContext.Fold(c.DisplayName), like, "\\")
                     || c.Profile != null && c.Profile.KvkNumber != null && EF.Functions.Like(c.Profile.KvkNumber, like, "\\"));
        }

        var customerList = await customers
            .Select(c => new { c.Id, c.DisplayName, Form = c.Profile != null ? c.Profile.LegalForm : LegalForm.Unknown, Manager = c.AccountManager.DisplayName })
            .ToListAsync();

        var ids = customerList.Select(c => c.Id).ToList();

        // ToDictionaryAsync throws if one customer has two WWFT files.
        var files = await db.WwftFiles.AsNoTracking().Where(f => ids.Contains(f.CustomerId)).ToDictionaryAsync(f => f.CustomerId);

        var hitIds = await db.WwftSanctionsHits.AsNoTracking()
            .Where(h => ids.Contains(h.CustomerId) && h.Status == WwftHitStatus.Possible)
            .Select(h => h.CustomerId).ToListAsync();
        // Customers without possible hits have no key here and read as 0 through
        // GetValueOrDefault.
        var hits = hitIds.CountBy(id => id).ToDictionary(k => k.Key, k => k.Value);

        var answeredIds = await db.WwftQuestionnaires.AsNoTracking()
            .Where(q => ids.Contains(q.CustomerId) && q.Status == WwftQuestionnaireStatus.Submitted)
            .Select(q => q.CustomerId).ToListAsync();
        var answered = answeredIds.ToHashSet();

        var rows = customerList.Select(c =>
        {
            var f = files.GetValueOrDefault(c.Id);
            // A risk override wins over the completed risk. A customer with no file gets null risk
            // and dates, and its status comes from WwftStatuses.Of with a null file.
            return new Row(c.Id, c.DisplayName, c.Form, c.Manager,
                WwftStatuses.Of(f, Today),
                f?.RiskOverride ?? f?.CompletedRisk,
                f?.NextReviewDate, f?.CompletedAt,
                hits.GetValueOrDefault(c.Id),
                answered.Contains(c.Id));
        }).ToList();

        Counts = rows.CountBy(r => r.Status).ToDictionary(k => k.Key, k => k.Value);
        HighRiskCount = rows.Count(r => r.Risk == WwftRiskLevel.High);
        OpenHitCount = rows.Sum(r => r.OpenHits);

        // Unknown or missing values become all, so Keep keeps every row.
        Show = Show is "overdue" or "due" or "notstarted" or "high" or "hits" ? Show : "all";

        var limit = ListSearch.Limit(Limit);
        // Overdue rows come first, then ReviewDue, then the earliest next review with undated rows
        // last, then name. For example, rows due 1 March and undated sort in that order.
        var sorted = rows.Where(Keep)
            .OrderByDescending(r => r.Status == WwftStatus.Overdue)   // het erge eerst
            .ThenByDescending(r => r.Status == WwftStatus.ReviewDue)
            .ThenBy(r => r.NextReview ?? DateOnly.MaxValue)
            .ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        Rows = [.. sorted.Take(limit)];
        // A page showing 50 of 180 matches gives Window(50, 180, 50).
        Window = new(Rows.Count, sorted.Count, limit);

        if (await settings.SetAsync("Wwft:BaseUrl", form))
            await db.SaveChangesAsync();
    }

    bool Keep(Row r) => Show switch
    {
        "overdue" => r.Status == WwftStatus.Overdue,
        "due" => r.Status == WwftStatus.ReviewDue,
        "notstarted" => r.Status == WwftStatus.NotStarted,
        "high" => r.Risk == WwftRiskLevel.High,
        "hits" => r.OpenHits > 0,
        _ => true,
    };

    /// <summary>
    /// Eén regel van de WWFT-monitor.
    /// </summary>
    public record Row(Guid CustomerId, string Name, LegalForm LegalForm, string? AccountManager, WwftStatus Status,
        WwftRiskLevel? Risk, DateOnly? NextReview, DateTimeOffset? CompletedAt, int OpenHits, bool Answered);
}
