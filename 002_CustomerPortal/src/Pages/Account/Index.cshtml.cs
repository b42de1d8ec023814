namespace CustomerPortal.Pages.Account;

using CustomerPortal.Data;
using CustomerPortal.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using Microsoft.Extensions.Localization;

/// A staff member's own account settings: where they link their Microsoft account once an
/// administrator has allowed staff to sign in that way.
[Authorize(Policy = "Staff")]
public class IndexModel(AppDbContext db, MicrosoftSignIn microsoft, IStringLocalizer<SharedResource> L)
    : PageModel
{
    public AppUser Account { get; private set; } = null!;

    /// Whether this account is linked, and whether staff are allowed to do that yet.
    public MicrosoftSignIn.Status Microsoft { get; private set; } = null!;

    public async Task<IActionResult> OnGetAsync()
    {
        // Read without tracking: this page only shows the account and never saves it.
        AppUser? account = await db.Users.AsNoTracking().SingleOrDefaultAsync(
            u => u.Id == CurrentUserId());
        if (account == null) return NotFound();
        Account = account;
        // The service decides both whether this account is linked and whether staff may link one
        // yet.
        Microsoft = await microsoft.GetStatusAsync(default);
        return Page();
    }

    public async Task<IActionResult> OnPostUnlinkMicrosoftAsync()
    {
        // Returns false when nothing was linked, so the message can tell the two outcomes apart.
        bool removed = await microsoft.UnlinkAsync(CurrentUserId(), default);
        TempData["Message"] = (removed
            ? L["Your account is no longer linked to a Microsoft account."]
            : L["Your account was not linked to a Microsoft account."]).Value;
        return RedirectToPage();
    }

    /// <summary>
    /// Relies on the Staff policy: a signed-in user with a Guid identifier claim is assumed, and
    /// anything else throws.
    /// </summary>
    private Guid CurrentUserId() => Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);
}
