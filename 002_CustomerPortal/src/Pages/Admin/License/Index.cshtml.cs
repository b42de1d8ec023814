using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using CustomerPortal.Services.Licensing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Admin.License;

/// <summary>
/// The portal's license (Owner only): its state, the active clients against the limit, and a
/// pasted key, which is stored only when it is valid for this portal.
/// </summary>
[Authorize(Policy = "Owner")]
public class IndexModel(LicenseService licenses, UsageReporting usage, IStringLocalizer<SharedResource> L) : PageModel
{
    [BindProperty]
    [Display(Name = "License key")]
    public string? Key { get; set; }

    public LicenseState State { get; private set; } = null!;

    public UsageOverview Usage { get; private set; } = null!;

    [TempData] public string? Message { get; set; }

    public async Task OnGetAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        State = await licenses.GetAsync(HttpContext.RequestAborted);
        // Reports are queued only under a valid license.
        Usage = await usage.OverviewAsync(State.Status == LicenseStatus.Valid, HttpContext.RequestAborted);
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // The key is checked first, so the reason it is refused can be shown; nothing is stored then.
        if (licenses.Check(Key ?? "", out var error) is null)
        {
            ModelState.AddModelError(nameof(Key), error ?? L["The license key that was entered is not valid for this copy of the portal."]);
            await LoadAsync();
            return Page();
        }
        await licenses.SaveAsync(Key!, Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!), HttpContext.RequestAborted);
        Message = L["The license key is saved."];
        return RedirectToPage();
    }
}
