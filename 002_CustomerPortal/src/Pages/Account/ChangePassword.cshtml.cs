namespace CustomerPortal.Pages.Account;

using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using static CustomerPortal.Services.Audit.AuditDescriptions;

/// Change password for an account that HAS one.
[Authorize]
[EnableRateLimiting("auth")]
public class ChangePasswordModel(
    SignInManager<AppUser> signIn, UserManager<AppUser> users, AuditLog audit, Notifier notifier, AppDbContext db,
    IStringLocalizer<SharedResource> L) : PageModel
{
    [BindProperty, Required, DataType(DataType.Password), StringLength(200), Display(Name = "Current password")]
    public string CurrentPassword { get; set; } = "";

    /// <summary>
    /// Not required by validation, since an account without an authenticator has no code to send;
    /// the handler asks for it only when two-factor sign-in is on.
    /// </summary>
    [BindProperty, StringLength(20), Display(Name = "Code from your authenticator app")]
    public string? Code { get; set; } = "";

    [BindProperty, Required, DataType(DataType.Password), StringLength(200), Display(Name = "New password")]
    public string NewPassword { get; set; } = "";

    [BindProperty, Required, DataType(DataType.Password), StringLength(200), Compare(nameof(NewPassword), ErrorMessage = "The two new passwords are not the same."), Display(Name = "New password again")]
    public string ConfirmPassword { get; set; } = "";

    /// <summary>
    /// True when the account has no password; then the form is shown but never acted on.
    /// </summary>
    public bool NoPassword { get; private set; }

    /// Shown to the visitor, so the rules read up front instead of after a rejection.
    public int MinLength => users.Options.Password.RequiredLength;

    public async Task<IActionResult> OnGetAsync()
    {
        AppUser? me = await CurrentAsync();
        if (me == null) return Challenge();
        // Set on every GET so the page can offer no change to an account that has no password to
        // change.
        this.NoPassword = !await users.HasPasswordAsync(me);
        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        // Do not let this page be pulled back from a shared computer's cache.
        Response.Headers.CacheControl = "no-store";
        AppUser? user = await CurrentAsync();
        if (user == null) return Challenge();
        this.NoPassword = !await users.HasPasswordAsync(user);
        // Recomputed on POST from the stored account, not from the posted form, so a crafted post
        // cannot get past it.
        if (this.NoPassword || !ModelState.IsValid) return Page();

        // Check the old password in a way that also keeps a counter of failed attempts:
        // a stolen session must not be turned into a vault this page opens for good.
        Microsoft.AspNetCore.Identity.SignInResult check = await signIn.CheckPasswordSignInAsync(user, this.CurrentPassword, lockoutOnFailure: true);
        if (!check.Succeeded)
        {
            // Logged under the same event as a failed sign-in, with the reason narrowed to lockout
            // or wrong password.
            await audit.WriteAsync("signin.failed", user.CustomerId, detail: Narrow(check.IsLockedOut ? "locked out" : "wrong password (change password)"), actorId: user.Id, actorName: user.Email);
            ModelState.AddModelError(string.Empty,
                check.IsLockedOut ? L["Too many failed attempts. The account is locked for 15 minutes."] : L["The current password or the code is not correct."]);
            return Page();
        }

        // The current password says who is here; the code proves it is them now. A session obtained
        // without it must not get as far as rewriting the password. Accounts without 2FA changed their
        // password by the one factor they had, so for them nothing changes.
        if (user.TwoFactorEnabled && !await users.VerifyTwoFactorTokenAsync(user,
                users.Options.Tokens.AuthenticatorTokenProvider, (Code ?? "").Replace(" ", "").Replace("-", "")))
        {
            // Counts against the same lockout as a wrong password, so guessing codes here also
            // ends in a lock.
            await users.AccessFailedAsync(user);
            await audit.WriteAsync("2fa.failed", user.CustomerId, detail: Narrow("change password"), actorId: user.Id, actorName: user.Email);
            ModelState.AddModelError(string.Empty,
                await users.IsLockedOutAsync(user)
                    ? L["Too many failed attempts. The account is locked for 15 minutes."]
                    : L["The current password or the code is not correct."]);
            return Page();
        }

        // Identity checks the current password again here and applies the password rules; its
        // errors are shown against the new password field.
        IdentityResult result = await users.ChangePasswordAsync(user, this.CurrentPassword, this.NewPassword);
        if (!result.Succeeded)
        {
            foreach (IdentityError e in result.Errors) ModelState.AddModelError(nameof(NewPassword), e.Description);
            return Page();
        }

        // Failed attempts before this one were counted. Starting over must start at zero, so a
        // later genuine mistake is not mixed with these.
        await users.ResetAccessFailedCountAsync(user);

        // Queued with the notification and saved together with it by the SaveChangesAsync below.
        audit.Add("password.changed", user.CustomerId, nameof(AppUser), user.Id.ToString(),
            new { Email = user.Email }, actorId: user.Id, actorName: user.Email);
        await notifier.QueuePasswordChangedAsync(user, HttpContext.RequestAborted);
        await db.SaveChangesAsync(HttpContext.RequestAborted);
        // Refreshing after the save gives the signed-in cookie the account's new security stamp,
        // so this session is not signed out.
        await signIn.RefreshSignInAsync(user);
        TempData["Message"] = L["Your password has been changed. We sent you an email about it."].Value;
        return RedirectToPage();
    }

    private async Task<AppUser?> CurrentAsync()
    {
        string? id = User.FindFirstValue(ClaimTypes.NameIdentifier);
        AppUser? user = id != null ? await users.FindByIdAsync(id) : null;
        // An account that is no longer active counts as not signed in, and the caller answers with
        // a challenge.
        return user != null && user.IsActive ? user : null;
    }
}
