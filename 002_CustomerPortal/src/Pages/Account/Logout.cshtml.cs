using CustomerPortal.Data;
using CustomerPortal.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Account;

/// <summary>
/// Anonymous so a post with an expired session still clears the cookies and the Microsoft pause.
/// </summary>
[AllowAnonymous]
public class LogoutModel(
    SignInManager<AppUser> signIn,
    AuditLog audit,
    IStringLocalizer<SharedResource> L) : PageModel
{
    /// <summary>
    /// Signing out only happens by POST; a GET link can't sign anyone out.
    /// </summary>
    public IActionResult OnGet() => RedirectToPage("/Index");

    public async Task<IActionResult> OnPostAsync()
    {
        // The audit entry needs a signed-in user, so an anonymous post only clears cookies.
        if (User.Identity?.IsAuthenticated == true)
            await audit.WriteAsync("signin.signed_out");

        await signIn.SignOutAsync();
        PauseMicrosoft();
        return RedirectToPage("./Login");
    }

    /// <summary>
    /// Signing out of the portal doesn't sign anyone out of Microsoft, and
    /// the remembered Microsoft sign-in would bring the very same sign-in
    /// straight back. Pausing rather than deleting keeps what the person
    /// chose to remember.
    /// </summary>
    private void PauseMicrosoft()
    {
        if (MicrosoftSignInCookies.IsRemembered(Request))
            MicrosoftSignInCookies.Pause(Response);
    }

    /// <summary>
    /// "Sign me out of all my devices": no device stays remembered, so every
    /// one needs a code again at the next sign-in.
    /// </summary>
    public async Task<IActionResult> OnPostForgetDevicesAsync(
        [FromServices] RememberedDevices remembered)
    {
        // Stored devices are forgotten only for a signed-in user; an anonymous post still clears
        // this browser's cookies below.
        if (User.Identity?.IsAuthenticated == true &&
            await signIn.UserManager.GetUserAsync(User) is { } user)
        {
            // ForgetTwoFactorClientAsync below only touches THIS request's
            // cookies; other browsers' remembered devices are withdrawn here.
            await remembered.ForgetAsync(user);
            await audit.WriteAsync("signin.signed_out");
            TempData["Message"] = L[
                "Signed out. Every device now needs a code from your authenticator app at the next sign-in."].Value;
        }

        // This clears the remembered-device cookie in this browser even when nobody is signed in.
        await signIn.ForgetTwoFactorClientAsync();
        await signIn.SignOutAsync();
        PauseMicrosoft();
        return RedirectToPage("./Login");
    }
}
