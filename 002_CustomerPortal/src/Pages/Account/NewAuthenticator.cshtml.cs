/*
 * Lets a user whose two-factor sign-in was reset set up a new authenticator through an
 * emailed-style link that carries a user id and a one-time code. GET signs out any current session
 * and shows a password form. POST checks the user, then the password with lockout, then the link
 * code. Only when all three pass is the user signed in and sent to EnableAuthenticator.
 */
using System.ComponentModel.DataAnnotations;
using CustomerPortal.Data;
using CustomerPortal.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Account;

[AllowAnonymous]
[EnableRateLimiting("auth")]
public class NewAuthenticatorModel(
    SignInManager<AppUser> signIn,
    UserManager<AppUser> users,
    AuthenticatorEnrolment enrolment,
    AuditLog audit,
    IStringLocalizer<SharedResource> L) : PageModel
{
    public const string InvalidLinkMessage = "This link is not valid. It may have expired or been used already. Ask your administrator to reset your two-factor sign-in again.";

    [BindProperty(SupportsGet = true, Name = "user")] public Guid UserId { get; set; }
    [BindProperty(SupportsGet = true)] public string Code { get; set; } = "";

    [BindProperty]
    [Required, DataType(DataType.Password), StringLength(200)]
    [Display(Name = "Password")]
    public string Password { get; set; } = "";

    // The one-time code is in the address, so it must not leak through a Referer header.
    public async Task<IActionResult> OnGetAsync()
    {
        // A signed-in user is signed out first, so the link is used only by its own user.
        if (User.Identity?.IsAuthenticated ?? false)
        {
            await signIn.SignOutAsync();
            // SignOutAsync clears the cookie but not the principal of this request, so the page
            // rendered now would still see the old user without this.
            HttpContext.User = new System.Security.Claims.ClaimsPrincipal(new System.Security.Claims.ClaimsIdentity());
        }

        Response.Headers["Referrer-Policy"] = "no-referrer";
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // Set again because a re-rendered form page can still carry the code in its address.
        Response.Headers["Referrer-Policy"] = "no-referrer";

        if (!ModelState.IsValid)
        {
            return Page();
        }

        var user = await users.FindByIdAsync(UserId.ToString());
        // An inactive user, or one who already has two-factor on, gets the same message as an
        // unknown id, so the reply does not show which case applied.
        if (user is null || !user.IsActive || user.TwoFactorEnabled)
        {
            ModelState.AddModelError(string.Empty, L[InvalidLinkMessage]);
            return Page();
        }

        // Passing true makes each failure count toward lockout.
        var check = await signIn.CheckPasswordSignInAsync(user, Password, true);
        if (!check.Succeeded)
        {
            await audit.WriteAsync("signin.failed", user.CustomerId, null, null,
                check.IsLockedOut ? "locked out" : "wrong password (authenticator link)",
                user.Id, user.Email);
            ModelState.AddModelError(string.Empty, check.IsLockedOut
                ? L["Too many failed attempts. The account is locked for 15 minutes."]
                : L["The password is not correct."]);
            return Page();
        }

        // The code is looked at only after the password passes, so the link alone is not enough.
        if (!await enrolment.UseLinkCodeAsync(user, Code))
        {
            ModelState.AddModelError(string.Empty, L[InvalidLinkMessage]);
            return Page();
        }

        // The session cookie is not persistent.
        await signIn.SignInAsync(user, isPersistent: false);
        return RedirectToPage("./EnableAuthenticator");
    }
}
