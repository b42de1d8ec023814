/*
 * Lets an owner view and confirm the backup recovery password through the reveal service. GET
 * loads only the reveal state; the Show post asks the service for the sheet, then rereads the
 * state; the Saved post records confirmation and redirects to the backup index.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace CustomerPortal.Pages.Admin.Backup;

using CustomerPortal.Services.Backup;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;

/// <summary>
/// Shows the recovery password once to an Owner.
/// GET shows only whether there is one. OnPostShow reveals it.
/// </summary>
[Authorize(Policy = "Owner")]
public class PasswordModel : PageModel
{
    private readonly BackupPasswordReveal _reveal;

    public PasswordModel(BackupPasswordReveal reveal) => _reveal = reveal;

    public PasswordRevealState State { get; private set; } = null!;
    public RecoverySheet? Sheet { get; private set; }

    /// <summary>
    /// Parse throws if the name-identifier claim is missing or not a GUID.
    /// </summary>
    private Guid UserId => Guid.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);

    public async Task OnGetAsync(CancellationToken ct)
    {
        // no-store keeps the response out of caches.
        Response.Headers.CacheControl = "no-store";
        State = await _reveal.GetAsync(ct);
    }

    public async Task<IActionResult> OnPostShowAsync(CancellationToken ct)
    {
        Response.Headers.CacheControl = "no-store";
        var sheet = await _reveal.ShowOnceAsync(UserId, User.Identity?.Name, ct);
        Sheet = sheet;
        // Read after ShowOnceAsync so the page reflects whatever that call changed.
        State = await _reveal.GetAsync(ct);
        return Page();
    }

    /// <summary>Confirms that the password has been saved.</summary>
    public async Task<IActionResult> OnPostSavedAsync(CancellationToken ct)
    {
        await _reveal.ConfirmSavedAsync(UserId, User.Identity?.Name, ct);
        // The third argument jumps to the "password" fragment on the index page.
        return RedirectToPage("/Admin/Backup/Index", null, "password");
    }
}
