using System.Security.Claims;
using CustomerPortal.Services.BulkIntake;
using CustomerPortal.Services.DocumentRequests;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace CustomerPortal.Pages.Admin.BulkIntake;

/// <summary>Separating a bring in: one folder divided into one for each client found.
/// The choice is shown at step three of the wizard, so arriving here sends the reader
/// there.</summary>
public class HoldingsModel(BulkHoldings holdings, DocumentRequestService requests) : PageModel
{
    /// <summary>The bring in being changed.</summary>
    [BindProperty(SupportsGet = true)] public Guid Id { get; set; }

    /// <summary>
    /// Any GET goes to step three of the wizard, where this choice is shown.
    /// </summary>
    public IActionResult OnGet() => RedirectToPage("/Admin/BulkIntake/Wizard", new { id = Id, step = WizardModel.OwnersStep });

    /// <summary>Divide the holdings: one intake per client.</summary>
    public async Task<IActionResult> OnPostAsync(Dictionary<string, bool>? client)
    {
        // A missing or non-Guid identifier claim is refused rather than thrown.
        if (!Guid.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var userId))
            return Forbid();
        var viewer = await requests.ViewerAsync(User);
        // An empty form gives an empty choice map rather than null; the first item returned is not
        // used.
        var (_, msg) = await holdings.CreateAsync(viewer, userId, Id,
            client ?? new Dictionary<string, bool>(), HttpContext.RequestAborted);
        TempData["Message"] = msg;
        // The bulk-holdings fragment brings the reader back to that part of step three.
        return Redirect(Url.Page("/Admin/BulkIntake/Wizard", null, new { id = Id, step = WizardModel.OwnersStep }, null, null, "bulk-holdings")!);
    }
}
