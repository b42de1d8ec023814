using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Account;

/// <summary>
/// The second step of sign-in: a code from the person's authenticator app,
/// or a recovery code.
///
/// The lockout limits still apply here - the password GOT someone this far,
/// but wrong codes still lock the account, so a stolen password alone isn't
/// enough.
/// </summary>
[AllowAnonymous]
[EnableRateLimiting("auth")]
public class LoginWith2faModel(
    SignInManager<AppUser> signIn,
    UserManager<AppUser> users,
    AuditLog audit,
    RememberedDevices remembered,
    TimeProvider clock,
    StaffAccess staffAccess,
    IStringLocalizer<SharedResource> L) : PageModel
{
    [BindProperty, Required, StringLength(20), Display(Name = "Code")]
    public string Code { get; set; } = "";

    /// <summary>
    /// Ticked when a recovery code is typed instead of an authenticator code.
    /// </summary>
    [BindProperty]
    public bool UseRecoveryCode { get; set; }

    /// <summary>
    /// Ticked when the person also wants to trust this machine after this
    /// sign-in.
    /// </summary>
    [BindProperty]
    public bool RememberDevice { get; set; }

    /// <summary>
    /// Whether a tick above is being honoured at all. With this off, the view
    /// hides the checkbox rather than promising the machine is being
    /// remembered when nothing will be.
    /// </summary>
    public bool CanRememberDevice { get; private set; }

    [BindProperty(SupportsGet = true)]
    public string? ReturnUrl { get; set; }

    public async Task<IActionResult> OnGetAsync()
    {
        // Without the two-factor cookie from the first step there is no one to check a code for.
        if (await signIn.GetTwoFactorAuthenticationUserAsync() is null)
            return RedirectToPage("./Login");

        CanRememberDevice = await remembered.AllowedAsync();

        return Page();
    }

    public async Task<IActionResult> OnPostAsync()
    {
        var user = await signIn.GetTwoFactorAuthenticationUserAsync();
        if (user is null) return RedirectToPage("./Login");

        // Derived here as well as in OnGet so the remember decision is the
        // same after a validation retry as on the very first post.
        CanRememberDevice = await remembered.AllowedAsync();

        if (!ModelState.IsValid) return Page();

        // A recovery code never remembers the device, so a machine signed in by a spare code still
        // needs the app next time.
        var rememberDevice = RememberDevice && CanRememberDevice && !UseRecoveryCode;

        // Typed codes are often shown in groups ("123 456"). Tidy the spaces
        // out before either check sees them.
        var code = Code.Replace(" ", string.Empty);

        // What the first check was, for the record. Reads don't consume
        // the two-factor cookie, so this and the SignInManager call
        // below can both have it.
        var identity = (await HttpContext.AuthenticateAsync(IdentityConstants.TwoFactorUserIdScheme)).Principal;
        // Anything other than the two Microsoft values, including a missing claim, is treated as a
        // password first step, which keeps the Microsoft-only rule in force.
        var firstFactor = identity?.FindFirstValue("http://schemas.microsoft.com/ws/2008/06/identity/claims/authenticationmethod") switch
        {
            "Microsoft" => "Microsoft",
            "Microsoft (automatic)" => "Microsoft (automatic)",
            _ => "password"
        };

        // The staff rules are checked again before the code: a network
        // refusal always applies, the Microsoft-only rule only to a
        // password-first sign-in.
        var decision = await staffAccess.DecideLocalAsync(user, HttpContext);
        // A network refusal applies whatever the first step was; the Microsoft-only rule only
        // blocks a password-first sign-in, since a Microsoft-first one already obeys it.
        if (decision is StaffAccess.LocalDecision.NotFromThisNetwork
            || (decision is StaffAccess.LocalDecision.MicrosoftOnly && firstFactor == "password"))
        {
            // Dropping the two-factor cookie means the code can't simply be retried on this page
            // after the refusal.
            await HttpContext.SignOutAsync(IdentityConstants.TwoFactorUserIdScheme);
            await audit.WriteAsync(
                "signin.failed",
                user.CustomerId,
                detail: new
                {
                    reason = decision is StaffAccess.LocalDecision.NotFromThisNetwork
                        ? "not from an admin network"
                        : "staff sign in only with Microsoft 365"
                },
                userId: user.Id,
                email: user.Email);
            return decision is StaffAccess.LocalDecision.NotFromThisNetwork
                ? RedirectToPage("/Account/NotAvailable")
                : RedirectToPage("./Login", new { staff = "microsoft" });
        }

        // Dashes are stripped only from authenticator codes; recovery codes keep theirs because
        // stored codes contain one.
        var result = UseRecoveryCode
            ? await signIn.TwoFactorRecoveryCodeSignInAsync(RecoveryCodeAsStored(code))
            : await signIn.TwoFactorAuthenticatorSignInAsync(
                code.Replace("-", string.Empty),
                isPersistent: false,
                rememberClient: rememberDevice);

        if (result.Succeeded)
        {
            // LastSignInAt is set only after the second factor, so a password alone never counts
            // as a sign-in.
            user.LastSignInAt = clock.GetUtcNow();

            // The audit trail shows what was actually used to get in.
            await users.UpdateAsync(user);
            await audit.WriteAsync(
                "signin.succeeded",
                user.CustomerId,
                detail: new
                {
                    method = firstFactor + (UseRecoveryCode ? " + recovery code" : " + authenticator"),
                    rememberDevice
                },
                userId: user.Id,
                email: user.Email);

            // Only now, past the second factor.
            if (firstFactor == "password")
                await staffAccess.AfterLocalSignInAsync(user, HttpContext);

            return LocalRedirect(Url.IsLocalUrl(ReturnUrl) ? ReturnUrl! : "/");
        }

        // The lockout is reported openly here, unlike on the password page, because reaching this
        // step already needed the right password.
        if (result.IsLockedOut)
        {
            await audit.WriteAsync("signin.locked_out", user.CustomerId, userId: user.Id, email: user.Email);
            ModelState.AddModelError(string.Empty, L["Too many failed attempts. The account is locked for 15 minutes."]);
            return Page();
        }

        await audit.WriteAsync("2fa.failed", user.CustomerId, userId: user.Id, email: user.Email);
        ModelState.AddModelError(
            string.Empty,
            L[UseRecoveryCode
                ? "That recovery code is not valid, or it was used before."
                : "That code is not valid. Check the time on your phone and try again."]);
        return Page();
    }

    /// <summary>
    /// Upper-cased, with a dash after the fifth of ten characters, to match
    /// how codes are stored.
    /// </summary>
    public static string RecoveryCodeAsStored(string typed)
    {
        // For example "abcde12345" becomes "ABCDE-12345"; anything not exactly ten characters, or
        // already dashed, is only upper-cased and trimmed.
        var clean = typed.Trim().ToUpperInvariant();
        return clean.Length == 10 && !clean.Contains('-')
            ? clean[..5] + "-" + clean[5..]
            : clean;
    }
}
