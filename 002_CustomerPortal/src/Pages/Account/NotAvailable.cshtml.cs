using CustomerPortal.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace CustomerPortal.Pages.Account;

// A suspected scanner address gets this instead of a login form. It is served with 403 and
// no caching.
[AllowAnonymous]
[IgnoreAntiforgeryToken]
public class NotAvailableModel : PageModel
{
    // The address that was blocked, so the person seeing the page can say which address
    // it was about.
    public string? Address { get; private set; }

    // Whether the person seeing the page is already signed in.
    public bool SignedIn { get; private set; }

    public IActionResult OnGet()
    {
        Response.StatusCode = 403;
        // no-store keeps a cached refusal from being shown for a later request.
        Response.Headers.CacheControl = "no-store";
        // The client address may be null, and then Address stays null.
        Address = StaffAccess.ClientAddress(HttpContext)?.ToString();
        SignedIn = User.Identity?.IsAuthenticated ?? false;
        return Page();
    }
}
