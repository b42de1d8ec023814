using CustomerPortal.Data;
using CustomerPortal.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Pages.Portal;

/// <summary>
/// Someone who may act for several clients needs a way to point the portal at one that is not their
/// own. This page does that, and nothing else: it re-checks who may choose before it remembers the choice.
/// </summary>
public class SwitchModel(CurrentCustomer current, AuditLog audit) : PageModel
{
    /// <summary>
    /// Switching only happens by post; a plain visit is sent back to the portal start.
    /// </summary>
    public IActionResult OnGet() => RedirectToPage("/Portal/Index");

    public async Task<IActionResult> OnPostAsync(Guid id, string? returnUrl)
    {
        // The choice is checked on every post, because the id comes from the form and could name
        // any client file.
        if (!await current.MayChooseAsync(id, HttpContext.RequestAborted))
        {
            // Quiet about *why*: the person could be naming a file that is not theirs, not a real one.
            await audit.WriteAsync("access.switch_refused", null, null, null, new { id },
                ct: HttpContext.RequestAborted);
            return Forbid();
        }

        // The choice is only remembered after the check above, so a refused id is never stored.
        CurrentCustomer.Remember(HttpContext, id);

        // Only go back to one of our own pages: never take an outside address from the form.
        return !string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl)
            && returnUrl.StartsWith("/Portal/", StringComparison.OrdinalIgnoreCase)
            ? LocalRedirect(returnUrl)
            : RedirectToPage("/Portal/Index");
    }
}
