namespace CustomerPortal.Pages.Account;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;

/// <summary>Account/AccessDenied -- the fixed "not allowed" page.</summary>
[AllowAnonymous]
public class AccessDeniedModel : PageModel
{
    /// <summary>
    /// Nothing to load: the page is the same for everyone, signed in or not.
    /// </summary>
    public void OnGet()
    {
    }
}
