using CustomerPortal.Data;
using CustomerPortal.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Pages;

/// <summary>Reached when there is nothing else to do, signed in or not</summary>
[AllowAnonymous]
public class IndexModel(UserManager<AppUser> users) : PageModel
{
    public async Task<IActionResult> OnGetAsync()
    {
        // With no users yet, the first visitor is sent to setup instead of the login page.
        if (User.Identity?.IsAuthenticated != true)
            return await users.Users.AnyAsync() ? RedirectToPage("/Account/Login") : RedirectToPage("/Setup");

        // Second-factor setup comes before any role-based routing.
        if (!Policies.HasMfa(User))
            return RedirectToPage("/Account/EnableAuthenticator");

        // Further along than this page, but never past what the account may use
        if (User.IsInRole("Owner") || User.IsInRole("Admin") || User.IsInRole("Manager"))
            return RedirectToPage("/Admin/Index");
        if (User.IsInRole("External"))
            return RedirectToPage("/Extern/Index");
        // Anyone signed in who has none of the listed roles lands on the portal.
        return RedirectToPage("/Portal/Index");
    }
}
