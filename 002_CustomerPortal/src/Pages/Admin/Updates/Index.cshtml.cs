/*
 * Backs the admin update page: GET loads the status from UpdateCheck and seeds the checkbox, the
 * check handler runs a check and reports the result through TempData, and the save handler stores
 * the switch with the caller's id. Both POST handlers redirect back so a refresh doesn't repost.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using CustomerPortal.Services.Updates;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Updates;

// Update checks against the download server. The page is visible to
// admins; the switch changes the portal's configuration, so it stays
// with the owner.
[Authorize(Policy = "Admin")]
public class IndexModel(UpdateCheck updates, IStringLocalizer<SharedResource> L)
    : PageModel
{
    public UpdateStatus Status { get; private set; } = default!;

    // Where the portal checks for updates.
    public string ListUrl => updates.Options.EffectiveListUrl;

    [BindProperty]
    [Display(Name = "Check for updates once a day")]
    public bool Enabled { get; set; }

    public async Task OnGetAsync()
    {
        Status = await updates.StatusAsync(HttpContext.RequestAborted);
        // Copying the stored value into the bound property makes the checkbox show the current
        // setting instead of false.
        Enabled = Status.Enabled;
    }

    public async Task<IActionResult> OnPostCheckAsync()
    {
        var state = await updates.RunAsync(HttpContext.RequestAborted);
        TempData["Message"] = state.LastFailed
            ? L["Could not check for updates. The portal tries again later by itself."].Value
            : L["Checked."].Value;
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostSaveAsync()
    {
        // The page policy admits admins, but saving also needs the Owner role; anyone else gets
        // Forbid.
        if (!User.IsInRole("Owner"))
            return Forbid();

        // Guid.Parse throws if the NameIdentifier claim is missing or isn't a GUID.
        await updates.SetEnabledAsync(
            Enabled,
            Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!),
            HttpContext.RequestAborted);
        TempData["Message"] = L["Saved."].Value;
        return RedirectToPage();
    }
}
