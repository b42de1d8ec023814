using System.ComponentModel.DataAnnotations;
using CustomerPortal.Data;
using CustomerPortal.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.RateLimiting;
using System.Security.Claims;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Account;

/// <summary>
/// Email + password sign-in. An active, remembered Microsoft session on this
/// computer is sent on to the automatic Microsoft sign-in instead, unless the
/// person has paused it.
///
/// The password is still checked whenever the email matches an account, and
/// the lockout still applies either way.
///
/// The staff rules are decided HERE: a staff account that may not sign in
/// with a password, or not from this network, has its password checked but
/// is never signed in.
/// </summary>
[AllowAnonymous]
[EnableRateLimiting("auth")]
public class LoginModel(
    SignInManager<AppUser> signIn,
    UserManager<AppUser> users,
    AuditLog audit,
    AuthenticatorEnrolment enrolment,
    TimeProvider clock,
    MicrosoftSignIn microsoft,
    StaffAccess staffAccess,
    IStringLocalizer<SharedResource> L) : PageModel
{
    /// <summary>
    /// The one message for a failed sign-in. It never says whether the email
    /// matched an account, and it reads the same for a locked-out account.
    /// </summary>
    public const string FailedMessage =
        "Sign-in failed. Check your email address and password. After 5 failed " +
        "attempts, signing in is blocked for 15 minutes.";

    /// <summary>
    /// Shown instead of FailedMessage when the password is right but the
    /// account's second-factor setup is still unfinished and may not be
    /// continued without the emailed setup link.
    /// </summary>
    public const string SetupLinkNeededMessage =
        "Your authenticator app has to be set up again from the link in the email " +
        "you received. If the link has expired, ask your administrator to reset your " +
        "two-factor sign-in again.";

    /// <summary>
    /// Shown when the password is right but the account's authenticator key
    /// can't be read on this server.
    /// </summary>
    public const string AuthenticatorUnreadableMessage =
        "Your authenticator app has to be set up again, because the portal was moved " +
        "to another server. Ask your administrator to reset your two-factor sign-in.";

    [BindProperty]
    public InputModel Input { get; set; } = new();

    [BindProperty(SupportsGet = true)]
    public string? ReturnUrl { get; set; }

    /// <summary>
    /// Set by the switch link; pauses the automatic Microsoft sign-in.
    /// </summary>
    [BindProperty(SupportsGet = true, Name = "manual")]
    public string? ManualFlag { get; set; }
    public bool Manual => ManualFlag is "1" or "true";

    /// <summary>
    /// Set by the Microsoft sign-in page on the way back. Showing the login
    /// page with the email box visible is what lets someone use a different
    /// account - sending them straight back to the same automatic sign-in
    /// would have been a loop, since that session is still there.
    /// </summary>
    [BindProperty(SupportsGet = true, Name = "microsoft")]
    public string? MicrosoftResult { get; set; }

    /// <summary>
    /// Set when a staff account was sent back here to sign in with Microsoft.
    /// </summary>
    [BindProperty(SupportsGet = true, Name = "staff")]
    public string? StaffFlag { get; set; }

    /// <summary>
    /// True when a remembered Microsoft session can sign this person in
    /// automatically.
    /// </summary>
    public bool AutomaticAvailable { get; private set; }

    /// <summary>
    /// True once the automatic sign-in is paused - by the switch link, by
    /// having just come back from Microsoft, or by an earlier pause - so the
    /// page shows instead of looping again.
    /// </summary>
    public bool AutomaticPaused { get; private set; }

    public async Task<IActionResult> OnGetAsync()
    {
        if (User.Identity?.IsAuthenticated == true)
            return RedirectToPage("/Index");

        // A Microsoft session counts only when this browser remembers it and the service reports
        // it active; otherwise the plain form shows and nothing is paused.
        AutomaticAvailable = MicrosoftSignInCookies.IsRemembered(Request)
            && await microsoft.IsAutomaticActiveAsync();
        if (!AutomaticAvailable)
            return Page();

        // The pause is written to the response, so it only shows up in IsPaused from the next
        // request on; Manual is tested directly below for this one.
        if (Manual)
            MicrosoftSignInCookies.Pause(Response);

        // Coming back with any microsoft value, success or not, stops the redirect; without it the
        // still-live session would send the person straight back out.
        AutomaticPaused = Manual
            || MicrosoftResult is not null
            || MicrosoftSignInCookies.IsPaused(Request);
        if (AutomaticPaused)
            return Page();

        // Only a local return URL is passed on, so the automatic sign-in can't be used to bounce
        // someone to another site.
        return RedirectToPage("/Account/MicrosoftSignIn", "Automatic",
            new { returnUrl = Url.IsLocalUrl(ReturnUrl) ? ReturnUrl : null });
    }

    public async Task<IActionResult> OnPostAsync()
    {
        if (!ModelState.IsValid) return Page();

        var user = await users.FindByEmailAsync(Input.Email);
        // Unknown and inactive accounts get the same message and the same hashing cost, so neither
        // can be told apart from a wrong password.
        if (user is null || !user.IsActive)
        {
            // Run a hash anyway so a wrong email costs about the same as a
            // wrong password - otherwise the response time alone would say
            // which is which.
            users.PasswordHasher.VerifyHashedPassword(new AppUser(), DummyHash, Input.Password);
            await audit.WriteAsync("signin.failed",
                detail: new { email = Input.Email, reason = user is null ? "unknown user" : "inactive" });
            ModelState.AddModelError(string.Empty, L[FailedMessage]);
            return Page();
        }

        // The staff decision is made before the password check so a refused account never reaches
        // PasswordSignInAsync and never gets a sign-in cookie.
        var decision = await staffAccess.DecideLocalAsync(user, HttpContext);
        var refused = decision is StaffAccess.LocalDecision.MicrosoftOnly
            or StaffAccess.LocalDecision.NotFromThisNetwork;

        // Staff under a refusal have their password checked and that is it:
        // CheckPasswordSignInAsync never makes a sign-in cookie, but still
        // counts failures towards the lockout.
        var result = refused
            ? await signIn.CheckPasswordSignInAsync(user, Input.Password, lockoutOnFailure: true)
            : await signIn.PasswordSignInAsync(user, Input.Password, isPersistent: false, lockoutOnFailure: true);

        // Only a right password learns the reason for refusal; a wrong one falls through to the
        // generic failure, so the staff rule says nothing about accounts whose password isn't
        // known.
        if (refused && result.Succeeded)
        {
            var network = decision == StaffAccess.LocalDecision.NotFromThisNetwork;
            await audit.WriteAsync(
                "signin.failed",
                user.CustomerId,
                detail: new
                {
                    reason = network
                        ? "not from an admin network"
                        : "staff sign in only with Microsoft 365"
                },
                userId: user.Id,
                email: user.Email);
            if (network)
                return RedirectToPage("/Account/NotAvailable");
            ModelState.AddModelError(string.Empty,
                L["Staff sign in with Microsoft 365. Use Sign in with Microsoft below."]);
            return Page();
        }

        // Succeeded with TwoFactorEnabled means a remembered device skipped the code step; both
        // paths need a readable authenticator key.
        var requires2fa = (result.RequiresTwoFactor || result.Succeeded)
            && user.TwoFactorEnabled;

        // There's a second-factor step, but the key behind it can't be read
        // on this server: nothing the code check could do would work.
        if (requires2fa
            && await users.GetAuthenticatorKeyAsync(user) is null)
        {
            // PasswordSignInAsync may already have issued a cookie or a two-factor cookie; signing
            // out drops whichever it was before the page is shown.
            await signIn.SignOutAsync();
            await audit.WriteAsync(
                "signin.failed",
                user.CustomerId,
                detail: new { reason = "authenticator key can't be read on this PC" },
                userId: user.Id,
                email: user.Email);
            ModelState.AddModelError(string.Empty, L[AuthenticatorUnreadableMessage]);
            return Page();
        }

        if (result.RequiresTwoFactor)
            return RedirectToPage("./LoginWith2fa", new { ReturnUrl });

        // A success with two-factor on only happens when this browser's remembered-device cookie
        // was accepted, so the code step is skipped.
        if (result.Succeeded && user.TwoFactorEnabled)
        {
            // This machine already passed a second factor for this account:
            // sign straight in rather than asking for the code again.
            user.LastSignInAt = clock.GetUtcNow();
            await users.UpdateAsync(user);
            await audit.WriteAsync(
                "signin.succeeded",
                user.CustomerId,
                detail: new { method = "password + remembered device" },
                userId: user.Id,
                email: user.Email);
            // Called only after a full sign-in, never for a refused or half-finished one.
            await staffAccess.AfterLocalSignInAsync(user, HttpContext);
            return LocalRedirect(Url.IsLocalUrl(ReturnUrl) ? ReturnUrl! : "/");
        }

        // The password checked out, but the account's second-factor setup
        // isn't finished yet.
        if (result.Succeeded)
        {
            // A finished password check alone may not carry on to authenticator setup; without
            // this the password would be enough to enrol a new authenticator.
            if (!await enrolment.IsAllowedAsync(user))
            {
                await signIn.SignOutAsync();
                await audit.WriteAsync(
                    "signin.failed",
                    user.CustomerId,
                    detail: new { reason = "authenticator setup needs the emailed link" },
                    userId: user.Id,
                    email: user.Email);
                ModelState.AddModelError(string.Empty, L[SetupLinkNeededMessage]);
                return Page();
            }
            await audit.WriteAsync(
                "signin.succeeded",
                user.CustomerId,
                detail: new { method = "password, 2FA setup pending" },
                userId: user.Id,
                email: user.Email);
            // The session is left signed in here so EnableAuthenticator can finish setup.
            return RedirectToPage("./EnableAuthenticator");
        }

        if (result.IsLockedOut)
        {
            // The extra hash keeps a locked account's response time in line with the other
            // failures, and the message below stays FailedMessage so the lockout isn't revealed.
            users.PasswordHasher.VerifyHashedPassword(new AppUser(), DummyHash, Input.Password);
            await audit.WriteAsync("signin.locked_out", user.CustomerId, userId: user.Id, email: user.Email);
        }
        else
        {
            await audit.WriteAsync("signin.failed", user.CustomerId, detail: new { reason = "wrong password" }, userId: user.Id, email: user.Email);
        }

        ModelState.AddModelError(string.Empty, L[FailedMessage]);
        return Page();
    }

    /// <summary>
    /// A hash to run against wrong emails, computed once. Created fresh,
    /// not injected, because nothing hashed here is saved or compared further.
    /// </summary>
    private static readonly string DummyHash =
        new PasswordHasher<AppUser>().HashPassword(new AppUser(), "not a real password");

    public class InputModel
    {
        [Required, EmailAddress, StringLength(320), Display(Name = "Email")]
        public string Email { get; set; } = "";

        [Required, DataType(DataType.Password), StringLength(200), Display(Name = "Password")]
        public string Password { get; set; } = "";
    }
}
