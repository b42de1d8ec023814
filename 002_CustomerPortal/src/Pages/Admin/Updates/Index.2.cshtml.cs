using CustomerPortal.Services.Updates;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.Updates;

/// <summary>
///     The Admin page for updates: whether newer versions have been found, and a
///     switch for whether the portal may look. Everyone can see it; only the Owner
///     can change the switch.
/// </summary>
/// <remarks>
///     This page never downloads or installs anything. The updater only <i>looks</i>;
///     the admin acts.
/// </remarks>
[Authorize(Roles = "Admin,Owner")]
public class IndexModel(
    UpdateCheckSettings settings,
    UpdateAdviceService advice,
    IStringLocalizer<SharedResource> L) : PageModel
{
    /// <summary>
    ///     What to show this time (and whether they may change it).
    /// </summary>
    public UpdateStatus Status { get; private set; } = null!;

    /// <summary>
    ///     Whether checking for updates is switched on; shown to the Owner as a checkbox.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    ///     The single page this portal ever reads for updates. Shown so an admin can
    ///     see what is fetched (nothing about them or their clients).
    /// </summary>
    public string ListUrl => UpdateCheckSettings.ListUrl;

    /// <inheritdoc />
    public async Task OnGetAsync()
    {
        ViewData["Title"] = L["Updates"].Value;
        // The Owner flag goes in so the built status knows whether this viewer may change the
        // switch.
        Status = await advice.BuildAsync(User.IsInRole("Owner"), HttpContext.RequestAborted);
        // Seeds the checkbox from the stored setting, so the Owner's form starts at the current
        // value.
        Enabled = Status.Enabled;
    }

    /// <inheritdoc />
    // Only the Owner may change whether the portal is allowed to look at all.
    public async Task<IActionResult> OnPostSaveAsync(bool enabled)
    {
        // Admins can open this page too, and the view only hides the form, so a direct post from
        // an Admin is refused here.
        if (!User.IsInRole("Owner"))
        {
            return Forbid();
        }

        ViewData["Title"] = L["Updates"].Value;
        await settings.SetEnabledAsync(enabled);
        // Redirecting after the post means a refresh does not resend the form, and the GET reloads
        // the status with the new setting.
        return RedirectToPage();
    }
}
