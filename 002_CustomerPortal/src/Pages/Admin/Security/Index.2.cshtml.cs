using CustomerPortal.Services.Security;
using CustomerPortal.Services;
using CustomerPortal.Services.Documents;
using CustomerPortal.Services.Localization;
using CustomerPortal.Services.Updates;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Localization;
using Microsoft.IdentityModel.Tokens;
using Microsoft.AspNetCore.Mvc.Localization;

namespace CustomerPortal.Pages.Admin.Security;

/// <summary>The Security overview. It first renders from the last stored result, and it
/// is the browser that asks the server to run the checks now.</summary>
[Authorize(Roles = PortalRoles.Administrator)]
public class IndexModel : AdminPageModel
{
    public SecurityReport? Report { get; private set; }

    /// <summary>True when the checks have not been run yet.</summary>
    public bool Now => Report is null;

    /// <summary>The last result that was stored, for the first paint while the checks run.</summary>
    public SecuritySummary? Stored { get; private set; }

    /// <summary>
    /// Only the stored summary is read here, so the first paint does not wait for the checks. It
    /// stays null when nothing has been stored.
    /// </summary>
    public void OnGet() => Stored = Security.LastSummary();

    /// <summary>HTML from the page's own scripts, so the checks can be re-run without the
    /// operator leaving the page. The same authorization as the page; on failure a script
    /// gets a human sentence it can show, not an exception.</summary>
    public async Task<IActionResult> OnGetReportAsync(CancellationToken ct)
    {
        try
        {
            // A click on "Check again" should see the server's current state, not a
            // minute-old copy a second admin may already have run again.
            var report = await Security.GetAsync(fresh: true, ct);
            // Partial renders only the _Report fragment, without the layout, so the script can
            // drop it into the page.
            return Partial("_Report", report);
        }
        catch (Exception ex)
        {
            Log.LogError(ex, "The security checks could not be run.");
            // The exception stays in the log. The script gets only this localized sentence, with
            // status 500, to show in place of the report.
            return StatusCode(StatusCodes.Status500InternalServerError, L["Security check failed."].Value);
        }
    }

    public async Task<IActionResult> OnPostRefreshAsync(CancellationToken ct)
    {
        await Security.GetAsync(fresh: true, ct);
        // Redirecting after the POST means a browser reload repeats the GET and does not run the
        // checks again.
        return RedirectToPage();
    }
}
