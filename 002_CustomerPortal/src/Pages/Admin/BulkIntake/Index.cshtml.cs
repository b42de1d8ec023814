/*
 * Razor page model for the admin bulk intake list. A GET resolves the viewer, refuses viewers who
 * neither see everything nor are account managers, and loads the newest visible intakes with their
 * company names and not-filed counts. It also loads the company and manager drop-downs. Each POST
 * handler resolves the viewer again, passes the user id and the request's abort token to
 * BulkIntakeService, stores a localized message or error in TempData and redirects, so a reload
 * does not repeat the action.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.BulkIntake;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.Lists;
using CustomerPortal.Services.Uploads;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using System.Security.Claims;

namespace CustomerPortal.Pages.Admin.BulkIntake;

public class IndexModel : PageModel
{
    private readonly AppDbContext db;
    private readonly DocumentRequestService requests;
    private readonly BulkIntakeService bulk;
    private readonly BulkIntakeSettingsStore settings;
    private readonly IStringLocalizer<SharedResource> L;

    public IndexModel(AppDbContext db, DocumentRequestService requests, BulkIntakeService bulk, BulkIntakeSettingsStore settings, IStringLocalizer<SharedResource> L)
    {
        this.db = db;
        this.requests = requests;
        this.bulk = bulk;
        this.settings = settings;
        this.L = L;
    }

    public System.Collections.Generic.List<Row> Intakes { get; private set; } = new();
    public System.Collections.Generic.List<SelectListItem> Companies { get; private set; } = new();
    public System.Collections.Generic.List<SelectListItem> Managers { get; private set; } = new();
    public bool SeesAll { get; private set; }

    /// <summary>
    /// Keyed by intake id, filled from NotFiledAsync for the intakes shown; an intake missing from
    /// it has no entry to report.
    /// </summary>
    public System.Collections.Generic.Dictionary<System.Guid, int> NotFiled { get; private set; } = new();
    /// <summary>
    /// Counts shown intakes whose status is in Finished and that have no NotFiled entry; three
    /// finished intakes, one of them listed in NotFiled, give 2.
    /// </summary>
    public int FinishedCount => Intakes.Count(r => BulkIntakeService.Finished.Contains(r.Intake.Status) && !NotFiled.ContainsKey(r.Intake.Id));
    public long MaxBytes { get; private set; }

    /// <summary>
    /// Also bound on GET, so a CustomerId in the query string preselects that company in the
    /// drop-down.
    /// </summary>
    [BindProperty(SupportsGet = true)] public System.Guid? CustomerId { get; set; }

    public async System.Threading.Tasks.Task<IActionResult> OnGetAsync()
    {
        var viewer = await requests.ViewerAsync(User);
        // A viewer who neither sees everything nor has an account manager id gets 403 before any
        // data is read.
        if (!viewer.SeesAll && viewer.AccountManagerId is null) return Forbid();
        SeesAll = viewer.SeesAll;

        var limits = await settings.GetAsync();
        MaxBytes = limits.MaxZipBytes;

        var userId = System.Guid.Parse(User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)!);

        // Newest first, capped at 100 rows, so older intakes are not listed here.
        var intakes = await bulk.Visible(viewer, userId)
            .AsNoTracking()
            .OrderByDescending(b => b.CreatedAt)
            .Take(100)
            .ToListAsync();

        // Collects each referenced company once so all names come from a single query; intakes
        // without a company are skipped.
        var ids = intakes.Where(i => i.CustomerId.HasValue).Select(i => i.CustomerId!.Value).Distinct().ToList();
        var names = await db.Customers.AsNoTracking()
            .Where(c => ids.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.DisplayName);

        // CompanyName stays null when the intake has no company or its id is not found among the
        // loaded customers.
        Intakes = intakes.Select(i => new Row(i, i.CustomerId is { } customerId ? names.GetValueOrDefault(customerId) : null))
            .ToList();

        NotFiled = await bulk.NotFiledAsync(intakes.Select(i => i.Id).ToList());

        Companies = await requests.VisibleCustomers(viewer)
            .AsNoTracking()
            .OrderBy(c => c.DisplayName)
            .Select(c => new SelectListItem(c.DisplayName, c.Id.ToString(), c.Id == CustomerId))
            .ToListAsync();
        // The database ordering is replaced by whatever DisplayOrder.Alphabetical returns.
        Companies = DisplayOrder.Alphabetical(Companies);

        // Managers are loaded only for viewers who see everything; only active managers are
        // listed.
        if (SeesAll)
        {
            Managers = await db.AccountManagers.AsNoTracking()
                .Where(m => m.IsActive)
                .OrderBy(m => m.DisplayName)
                .Select(m => new SelectListItem(m.DisplayName, m.Id.ToString()))
                .ToListAsync();
            Managers = DisplayOrder.Alphabetical(Managers);
        }

        return Page();
    }

    /// <summary>
    /// Guid.Parse throws if the NameIdentifier claim is missing or not a Guid; the ! only silences
    /// the compiler.
    /// </summary>
    private System.Guid UserId => System.Guid.Parse(User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)!);

    public async System.Threading.Tasks.Task<IActionResult> OnPostDeleteAsync(System.Guid intakeId, bool anyway)
    {
        var viewer = await requests.ViewerAsync(User);

        try
        {
            // The anyway flag is handed to DeleteAsync unchanged; only a BulkIntakeException
            // becomes a shown error, other exceptions propagate.
            await bulk.DeleteAsync(viewer, UserId, intakeId, anyway, HttpContext.RequestAborted);
            TempData["Message"] = L["The intake is removed from the list. The company, its people and the documents already filed stay."].Value;
        }
        catch (BulkIntakeException e)
        {
            TempData["Error"] = e.Message;
        }

        return RedirectToPage();
    }

    public async System.Threading.Tasks.Task<IActionResult> OnPostClearAsync()
    {
        var viewer = await requests.ViewerAsync(User);
        // The returned count fills the {0} placeholder of the message below.
        var count = await bulk.DeleteFinishedAsync(viewer, UserId, HttpContext.RequestAborted);

        TempData["Message"] = L["{0} finished intake(s) removed from the list. The companies, people and documents already filed stay.", count].Value;

        return RedirectToPage();
    }

    /// <summary>
    /// Blendet die Leiste des Auftrags für den Mitarbeiter aus. <paramref name="returnUrl"/> ist die aktuelle
    /// Seite (inkl. Filter); ohne/mit fremder Adresse zurück zur Liste.
    /// </summary>
    public async System.Threading.Tasks.Task<IActionResult> OnPostLaterAsync(System.Guid intakeId, string returnUrl)
    {
        var viewer = await requests.ViewerAsync(User);
        // No message is set here; the user just returns to the page they came from.
        await bulk.HideBannerAsync(viewer, UserId, intakeId, HttpContext.RequestAborted);

        return Back(returnUrl);
    }

    /// <summary>
    /// Auftrag von der Mitarbeiterseite abbrechen und zu <paramref name="returnUrl"/> zurückkehren;
    /// ohne/mit fremder Adresse zurück zur Liste.
    /// </summary>
    public async System.Threading.Tasks.Task<IActionResult> OnPostAbortAsync(System.Guid intakeId, string returnUrl)
    {
        try
        {
            var viewer = await requests.ViewerAsync(User);
            await bulk.CancelAsync(viewer, UserId, intakeId, HttpContext.RequestAborted);
            TempData["Message"] = L["The ZIP is cancelled and its temporary files are deleted."].Value;
        }
        catch (UploadException e)
        {
            TempData["Error"] = e.Message;
        }

        return Back(returnUrl);
    }

    /// <summary>
    /// Only a non-empty local URL is followed; an absolute address to another host or an empty
    /// value leads back to this list.
    /// </summary>
    private IActionResult Back(string? returnUrl) =>
        !string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl) ? LocalRedirect(returnUrl) : RedirectToPage();

    /// <summary>
    /// Same service call as OnPostAbortAsync, but with a different message and always returning to
    /// this list.
    /// </summary>
    public async System.Threading.Tasks.Task<IActionResult> OnPostCancelAsync(System.Guid intakeId)
    {
        try
        {
            var viewer = await requests.ViewerAsync(User);
            await bulk.CancelAsync(viewer, UserId, intakeId, HttpContext.RequestAborted);
            TempData["Message"] = L["The intake is stopped. You can remove it from the list now."].Value;
        }
        catch (UploadException e)
        {
            TempData["Error"] = e.Message;
        }

        return RedirectToPage();
    }

    /// <summary>
    /// Pairs each intake with its resolved company name for display.
    /// </summary>
    public sealed record Row(CustomerPortal.Data.BulkIntake Intake, System.String? CompanyName);
}
