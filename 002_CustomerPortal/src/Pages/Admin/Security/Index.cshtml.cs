using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Security.Claims;
using CustomerPortal.Services.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Security;

/// <summary>One place that shows the security state of the portal and lets an Owner record the
/// items that cannot be checked from inside it (verzekering #30, v1.7.0). Accepting a point and
/// recording a test restore are Owner only, because they must be traced to a person.</summary>
[Authorize(Policy = "Admin")]
public class IndexModel(SecurityReportBuilder builder, SecurityDecisions decisions,
    SecurityReportCache cache, TimeProvider clock, IStringLocalizer<SharedResource> L) : PageModel
{
    /// <summary>The report shown. Built from the cached checks, so opening this page runs no checks of its own.</summary>
    public SecurityReport? Report { get; private set; }

    /// <summary>The stored result from the hourly or nightly run, when nothing has been checked yet.</summary>
    public SecuritySummary? Stored { get; private set; }

    /// <summary>"1" when "now" is pressed; everything else shows what the last run stored.</summary>
    [BindProperty(SupportsGet = true, Name = "now")]
    public string? NowFlag { get; set; }

    /// <summary>True when "now" was pressed (or the report was reloaded with it).</summary>
    public bool Now => NowFlag is "1" or "true";

    /// <summary>True when the person signed in is an Owner. Colleagues see the report but cannot
    /// accept points or record a test restore (v1.7.1, review of 7 May).</summary>
    public bool IsOwner { get; private set; }

    /// <summary>The test restore already recorded (blank when there is none yet).</summary>
    public ManualRestoreTest? RestoreTest { get; private set; }

    /// <summary>Today in local portal time, to default the test-restore date to today.</summary>
    public DateOnly Today { get; private set; }

    /// <summary>
    /// Normally shows the last cached report without building one. Pressing "now" builds one on
    /// this request.
    /// </summary>
    public async Task OnGetAsync(CancellationToken ct)
    {
        await LoadCommonAsync(ct);
        // cache.Last is null before any run has stored a report. The summary from the stored run
        // is then shown instead.
        Report = Now ? await builder.BuildAsync(refresh: false, ct) : cache.Last;
        if (Report is null)
            Stored = await decisions.SummaryAsync(ct);
    }

    /// <summary>The whole report as an HTML fragment, so the page can compare the hourly result
    /// with the current one without reloading (see _Report.cshtml).</summary>
    public async Task<IActionResult> OnGetReportAsync(bool refresh, CancellationToken ct)
    {
        await LoadCommonAsync(ct);
        Report = await builder.BuildAsync(refresh, ct);
        // no-store keeps the browser from showing an older fragment when the page compares the
        // hourly result with the current one.
        Response.Headers.CacheControl = "no-store";
        return Partial("_Report", this);
    }

    private async Task LoadCommonAsync(CancellationToken ct)
    {
        // IsOwner only steers what the page shows. Each Owner-only handler checks the role again
        // itself.
        IsOwner = User.IsInRole("Owner");
        RestoreTest = await decisions.RestoreTestAsync(ct);
        // Converts to the portal's local zone before taking the date. For example, 23:30 UTC on 1
        // March in UTC+1 is already 2 March.
        Today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(clock.GetUtcNow(), TimeZoneInfo.Local).DateTime);
    }

    /// <summary>Reruns the long checks now and shows the result.</summary>
    public async Task<IActionResult> OnPostRefreshAsync(CancellationToken ct)
    {
        await builder.BuildAsync(refresh: true, ct);
        return RedirectToPage();
    }

    /// <summary>Accepts an open point. A reason is required, and the person who accepts it is
    /// recorded as who decided (audit log). Owner only (v1.7.1).</summary>
    public async Task<IActionResult> OnPostAcceptAsync(string key, string? reason, CancellationToken ct)
    {
        if (!User.IsInRole("Owner"))
            return Forbid();
        // Only keys from the known check order can be stored, so a forged key never reaches the
        // decisions store.
        if (!SecurityReportBuilder.Order.Contains(key))
            return NotFound();
        if (string.IsNullOrWhiteSpace(reason))
        {
            TempData["Error"] = L["Write down why it is left like this, so a colleague understands it later."].Value;
            // The fragment brings the browser back to the line that was being accepted.
            return RedirectToPage(null, null, null, key);
        }

        // Who decided is stored with the reason. When the identity has no name, "?" is stored.
        await decisions.AcceptAsync(key, reason, UserId, User.Identity?.Name ?? "?", ct);
        await builder.BuildAsync(refresh: false, ct);
        TempData["Message"] = L["Saved. The line is grey now and is no longer counted as a point of attention."].Value;
        return RedirectToPage(null, null, null, key);
    }

    /// <summary>Takes an accepted point back into the open list (v1.7.1).</summary>
    public async Task<IActionResult> OnPostUnacceptAsync(string key, CancellationToken ct)
    {
        if (!User.IsInRole("Owner"))
            return Forbid();
        await decisions.RemoveAcceptanceAsync(key, UserId, ct);
        await builder.BuildAsync(refresh: false, ct);
        TempData["Message"] = L["Saved. The line counts again."].Value;
        return RedirectToPage(null, null, null, key);
    }

    /// <summary>Records a test restore of the DigiD key. A blank date is not allowed; the date should
    /// be the date the operator checked in the console (v1.4.0 verzekering #9b). Owner only (v1.7.1).</summary>
    public async Task<IActionResult> OnPostRestoreTestAsync(string? date, CancellationToken ct)
    {
        if (!User.IsInRole("Owner"))
            return Forbid();
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(clock.GetUtcNow(), TimeZoneInfo.Local).DateTime);
        // Accepts only yyyy-MM-dd, which is what a date input posts. A null or blank date fails
        // the parse. The date must lie between five years ago and today: on 10 June, 11 June is
        // rejected. On 29 February, AddYears(-5) gives 28 February.
        if (!DateOnly.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            || day > today || day < today.AddYears(-5))
        {
            TempData["Error"] = L["Choose the date of the test restore (today or earlier)."].Value;
            return RedirectToPage(null, null, null, "restore-test");
        }

        await decisions.RecordRestoreTestAsync(day, UserId, User.Identity?.Name ?? "?", ct);
        await builder.BuildAsync(refresh: false, ct);
        // Shows the day without leading zeros, so 7 March appears as 7-3 followed by the year.
        TempData["Message"] = L["Saved: test restore done on {0}.", day.ToString("d-M-yyyy", CultureInfo.InvariantCulture)].Value;
        return RedirectToPage(null, null, null, "restore-test");
    }

    /// <summary>The signed-in person, for recording who accepted a point or did the test restore.</summary>
    private Guid UserId => Guid.Parse(User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier)!);
}
