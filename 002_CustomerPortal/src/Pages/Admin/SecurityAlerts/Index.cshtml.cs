using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using CustomerPortal.Data;
using CustomerPortal.Services.VirusScan;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.SecurityAlerts;

/// <summary>
/// Owner: the alerts, and the switch that refuses uploads while the virus
/// scanner is down.
/// </summary>
[Authorize(Policy = "Owner")]
public class IndexModel(AppDbContext db, UploadScan scan, IFileScanner scanner, ScannerStatus status,
    System.TimeProvider clock, IStringLocalizer<SharedResource> L) : PageModel
{
    /// <summary>How many of the latest alerts the page shows.</summary>
    public const int Shown = 100;

    /// <summary>An alert and whether it is unread.</summary>
    public sealed record Row(SecurityAlert Alert, bool IsNew);

    /// <summary>The latest alerts, newest first.</summary>
    public List<Row> Alerts { get; private set; } = [];

    /// <summary>The scanner right now: found or not, and either way what it needs.</summary>
    public ScannerInfo Scanner { get; private set; } = new(false, null, null);

    /// <summary>Why the scanner is down, or null if it is working.</summary>
    public string? LastProblem { get; private set; }

    /// <summary>Refuse uploads while the scanner is down, or accept them without a check.</summary>
    [BindProperty] public bool RefuseWhenDown { get; set; }

    /// <summary>
    /// The latest alerts. Seeing them is what stops the ones that newly came in
    /// to count as new.
    /// </summary>
    public async Task OnGetAsync()
    {
        var ct = HttpContext.RequestAborted;
        Scanner = scanner.Describe();
        // When the scanner is found, the problem comes from the last scan's outcome; otherwise
        // from Describe. The view matches "not_windows" and "not_found", and treats any other
        // value as a missed scan.
        LastProblem = Scanner.Available ? status.LastProblem : Scanner.Problem;
        RefuseWhenDown = await scan.RefuseWhenDownAsync(ct);

        var rows = await db.SecurityAlerts.AsNoTracking()
            .OrderByDescending(a => a.At).Take(Shown).ToListAsync(ct);
        // IsNew is read before the update below, so this response still shows the New badges; the
        // next load shows none.
        Alerts = rows.Select(a => new Row(a, a.SeenAt == null)).ToList();

        if (Alerts.Any(a => a.IsNew))
        {
            var now = clock.GetUtcNow();
            // This marks every unseen alert, including any beyond the Shown newest.
            await db.SecurityAlerts.Where(a => a.SeenAt == null)
                .ExecuteUpdateAsync(s => s.SetProperty(a => a.SeenAt, now), ct);
        }
    }

    /// <summary>Save the switch.</summary>
    public async Task<IActionResult> OnPostAsync()
    {
        // The NameIdentifier claim must hold a Guid; Parse throws otherwise.
        var actor = Guid.Parse(User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)!);
        await scan.SetRefuseWhenDownAsync(RefuseWhenDown, actor, HttpContext.RequestAborted);
        TempData["Message"] = L["Saved."].Value;
        // Redirecting means a browser refresh does not post again; TempData carries the message
        // across.
        return RedirectToPage();
    }
}
