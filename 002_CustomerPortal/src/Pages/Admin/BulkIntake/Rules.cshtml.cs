using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace CustomerPortal.Pages.Admin.BulkIntake;

/// <summary>
/// Permanent redirect only, so browsers and crawlers may cache it and stop asking this address.
/// </summary>
public class RulesModel : PageModel
{
    /// <summary>
    /// The rules page now lives at Admin/Recognition/Learned. Old links may
    /// still point at this address, so the page arrives with the filter it
    /// used to start with already applied.
    /// </summary>
    public IActionResult OnGet() => RedirectToPagePermanent("/Admin/Recognition/Learned",
        new { tab = "rules" });
}
