using System.Security.Claims;
using CustomerPortal.Data;
using CustomerPortal.Services;
using CustomerPortal.Services.M365;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Pages.Account;

// Sign-in with a Microsoft 365 / Entra ID account, linking one to the staff account that is
// signed in, and Microsoft's callback for both.
[AllowAnonymous, EnableRateLimiting("auth")]
public class MicrosoftSignInModel(
    MicrosoftSignIn microsoft,
    MicrosoftSettingsStore microsoftSettings,
    PortalSignInManager signIn,
    UserManager<AppUser> users,
    AuditLog audit,
    TimeProvider clock,
    IStringLocalizer<SharedResource> L) : PageModel
{
    private readonly MicrosoftSignIn _microsoft = microsoft;
    private readonly MicrosoftSettingsStore _microsoftSettings = microsoftSettings;
    private readonly PortalSignInManager _signIn = signIn;
    private readonly UserManager<AppUser> _users = users;
    private readonly AuditLog _audit = audit;
    private readonly TimeProvider _clock = clock;
    private readonly IStringLocalizer<SharedResource> _localizer = L;

    public string? ContinueUrl { get; private set; }

    public bool AutoContinue { get; private set; }

    /// <summary>
    /// The problem the link test reported, if any.
    /// </summary>
    public string? TestProblem { get; private set; }

    public string? Error { get; private set; }
    public string? Notice { get; private set; }

    // Populated on the error screen, when Microsoft come back with what they refused and why.
    public MicrosoftSignInErrors.Explanation? Explanation { get; private set; }
    public string? ErrorCode { get; private set; }
    public string? OAuthError { get; private set; }

    public string RedirectUri => _microsoft.RedirectUri();
    public string BackUrl { get; private set; } = "/Account/Login";

    public async Task<IActionResult> OnGetAsync(string? returnUrl = null)
    {
        if (User.Identity?.IsAuthenticated == true && User.HasMfa())
        {
            // A non-local return URL is never followed; the user goes to the home page instead.
            return LocalRedirect(Url.IsLocalUrl(returnUrl) ? returnUrl! : "/");
        }

        if (!await _microsoft.IsActiveAsync())
        {
            Error = L["Signing in with Microsoft is turned off. Sign in with your email address and password."];
            return Page();
        }

        return await ChallengeAsync("signin", userId: null,
            Url.Page("/Account/MicrosoftSignIn", "Finish", new { returnUrl = Url.IsLocalUrl(returnUrl) ? returnUrl : null })!);
    }

    // Link a Microsoft account to the staff account that is already signed in.
    public async Task<IActionResult> OnGetLinkAsync(string? returnUrl = null)
    {
        // Linking needs a signed-in staff member with MFA and a GUID account id; any other caller
        // gets 403 rather than a redirect to sign in.
        if (!IsStaff(User)
            || !Guid.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var userId))
        {
            return Forbid();
        }

        // The test start is recorded only after this check, so a recorded start always belongs to
        // a configured connection.
        if (!(await _microsoft.GetStatusAsync()).CanTest)
        {
            TempData["Error"] = L["Set up the Microsoft 365 connection first (Settings > Microsoft 365)."].Value;
            return LocalRedirect(Url.IsLocalUrl(returnUrl) ? returnUrl! : "/Account");
        }

        await _microsoft.RecordTestStartedAsync(userId, User.Identity?.Name);
        return await ChallengeAsync("link", userId,
            Url.Page("/Account/MicrosoftSignIn", "Finish", new
            {
                returnUrl = Url.IsLocalUrl(returnUrl) ? returnUrl : "/Account",
            })!);
    }

    // The automatic sign-in for a browser that has signed in with Microsoft before. Anything
    // that rules it out lands on the ordinary sign-in page.
    public async Task<IActionResult> OnGetAutomaticAsync(string? returnUrl = null)
    {
        var continueUrl = Url.IsLocalUrl(returnUrl) ? returnUrl : null;

        // Already signed in: nothing to do.
        if (User.Identity?.IsAuthenticated == true && User.HasMfa())
        {
            return LocalRedirect(continueUrl ?? "/");
        }

        // Not remembered, paused, or turned off: the ordinary sign-in page asks who is signing in.
        if (!MicrosoftSignInCookies.IsRemembered(Request) || MicrosoftSignInCookies.IsPaused(Request)
            || !await _microsoft.IsAutomaticActiveAsync())
        {
            return RedirectToPage("/Account/Login", new { microsoft = "unavailable", returnUrl = continueUrl });
        }

        return await ChallengeAsync("automatic", userId: null,
            Url.Page("/Account/MicrosoftSignIn", "Finish", new { returnUrl = continueUrl })!);
    }

    private async Task<IActionResult> ChallengeAsync(string purpose, Guid? userId, string finishUrl)
    {
        // When the sign-in options had to be brought up to date with the saved settings, start
        // over once with a fresh request.
        if (MicrosoftSignInOptionsSetup.EnsureCurrent(HttpContext.RequestServices, await _microsoftSettings.GetAsync()))
        {
            if (!Request.Query.ContainsKey("fresh"))
            {
                // Redirects back to this same page with every original query value kept and
                // "fresh=1" added. On the second pass the marker stops another redirect, so a
                // request that keeps needing an update challenges anyway instead of looping.
                return Redirect(Request.Path + QueryString.Create(
                    Request.Query.SelectMany(q => q.Value!.Select(v => KeyValuePair.Create(q.Key, v)))
                        .Append(KeyValuePair.Create("fresh", "1"))));
            }
        }

        // The purpose and user id travel in the authentication properties through Microsoft's
        // round trip and come back on the callback; the finish handler reads them from there, not
        // from the query string.
        var properties = new AuthenticationProperties { RedirectUri = finishUrl };
        properties.Items["purpose"] = purpose;
        if (userId != null)
        {
            properties.Items["user"] = userId.ToString();
        }

        // "Microsoft" must match the name the OpenID Connect handler is registered under.
        return Challenge(properties, "Microsoft");
    }

    // Microsoft's callback. What to do with the identity it vouched for depends on why this
    // went to Microsoft in the first place: signing someone in, an automatic sign-in, or
    // linking the account that is already signed in.
    public async Task<IActionResult> OnGetFinishAsync(string? returnUrl = null)
    {
        var finished = await HttpContext.AuthenticateAsync(IdentityConstants.ExternalScheme);
        if (!finished.Succeeded || finished.Principal == null)
        {
            Error = L["Signing in with Microsoft didn't work. Try again, or sign in with your email address and password."];
            return Page();
        }

        var principal = finished.Principal;
        var continueUrl = Url.IsLocalUrl(returnUrl) ? returnUrl! : "/";
        var purpose = finished.Properties?.GetString("purpose");

        // The external cookie is cleared straight after reading it, before any branch, so neither
        // a refusal nor a link leaves a Microsoft identity behind for a later request.
        await HttpContext.SignOutAsync(IdentityConstants.ExternalScheme);

        if (purpose == "link")
        {
            // A missing or unparseable "user" item becomes null rather than failing here; the
            // match then runs with no account to link to.
            var linkTo = Guid.TryParse(finished.Properties?.GetString("user"), out var userId) ? userId : (Guid?)null;
            TestProblem = await _microsoft.RecordTestAsync(principal, linkTo, redirectUri: finished.Properties?.GetString("redirect_uri"));

            var link = await _microsoft.MatchAsync(principal, "link", linkTo);
            if (link.Succeeded)
            {
                MicrosoftSignInCookies.Remember(Response, _clock.GetUtcNow());
                Notice = link.NewlyLinked
                    ? L["Your account is now linked to the Microsoft account {0}.", link.MicrosoftUserName ?? ""]
                    : L["Microsoft sign-in works. Your account is linked to the Microsoft account {0}.", link.MicrosoftUserName ?? ""];
            }
            else
            {
                Error = L["Microsoft sign-in works, but your account was not linked: {0}", L[link.Message!].Value];
            }

            ContinueUrl = continueUrl;
            return Page();
        }

        var automatic = purpose == "automatic";
        var outcome = await _microsoft.MatchAsync(principal, automatic ? "automatic" : "signin", null);
        if (!outcome.Succeeded)
        {
            // A failed automatic sign-in forgets this browser and pauses it; the ordinary
            // sign-in page asks who is signing in.
            if (automatic)
            {
                // Forgetting and pausing both matter: without them the next visit would send this
                // browser straight back into the same failing automatic sign-in.
                MicrosoftSignInCookies.Forget(Response);
                MicrosoftSignInCookies.Pause(Response);
                // Only a local return URL is passed on; anything else is dropped rather than
                // replaced with "/".
                return RedirectToPage("/Account/Login", new { microsoft = "unavailable", returnUrl = Url.IsLocalUrl(returnUrl) ? returnUrl : null });
            }

            Error = L[outcome.Message!];
            return Page();
        }

        var user = outcome.User!;

        // An account that has to set up a new authenticator goes straight to doing so.
        if (outcome.SetUpAuthenticator)
        {
            await HttpContext.SignOutAsync(IdentityConstants.ExternalScheme);
            // This session is not persistent and carries an amr claim of "Microsoft", so the
            // authenticator setup page knows how the user got in.
            await _signIn.SignInWithClaimsAsync(user, isPersistent: false,
                additionalClaims: [new Claim(ClaimTypes.AuthenticationMethod, "Microsoft")]);
            await _audit.WriteAsync("signin.succeeded", user.CustomerId,
                metadata: new { Method = "Microsoft, to set up a new authenticator after a reset", outcome.MicrosoftUserName },
                actorUserId: user.Id, actorName: user.Email);

            return RedirectToPage("/Account/EnableAuthenticator");
        }

        var result = await _signIn.MicrosoftSignInAsync(user, outcome.NeedsPortalCode, automatic);

        // Remember that this browser has signed in with Microsoft.
        if (result.Succeeded || result.RequiresTwoFactor)
        {
            MicrosoftSignInCookies.Remember(Response, _clock.GetUtcNow());
        }

        if (result.RequiresTwoFactor)
        {
            // The return URL is carried through the two-factor page so the user still ends up
            // where they were heading.
            ContinueUrl = Url.Page("/Account/LoginWith2fa", new { ReturnUrl = continueUrl });
            AutoContinue = true;
            return Page();
        }

        // Reaching here means neither success nor a two-factor step, so the account itself was
        // refused; the reason is audited but the user sees only a general message.
        if (!result.Succeeded)
        {
            await _audit.WriteAsync("signin.microsoft_refused", metadata: new { Reason = "not allowed", outcome.MicrosoftUserName },
                actorUserId: user.Id, actorName: user.Email);
            Error = L["This account can't sign in at the moment. Ask an administrator."];
            return Page();
        }

        // The last sign-in time is stamped only on a full sign-in, not when two-factor is still
        // outstanding.
        user.LastSignInAt = _clock.GetUtcNow();
        await _users.UpdateAsync(user);
        await _audit.WriteAsync("signin.succeeded", user.CustomerId,
            metadata: new
            {
                Method = automatic ? "Microsoft (automatic)" : outcome.NeedsPortalCode ? "Microsoft + remembered device" : "Microsoft with MFA",
                SecondFactor = automatic ? outcome.NeedsPortalCode ? "remembered device" : "Microsoft MFA" : null,
                outcome.MicrosoftUserName,
            },
            actorUserId: user.Id, actorName: user.Email);

        // The page goes on to where the user was heading.
        ContinueUrl = continueUrl;
        AutoContinue = true;
        return Page();
    }

    public IActionResult OnGetFailed(string? error, string? code, string? returnUrl)
    {
        Error = L["Signing in with Microsoft didn't work. Try again, or sign in with your email address and password."];
        // The raw query values are reduced before they are shown or explained; if both come back
        // null no explanation is offered.
        OAuthError = MicrosoftSignInErrors.SafeError(error);
        ErrorCode = MicrosoftSignInErrors.SafeCode(code);
        if (OAuthError != null || ErrorCode != null)
        {
            Explanation = MicrosoftSignInErrors.Explain(OAuthError, ErrorCode);
        }

        // BackUrl keeps its default of the login page unless the return URL is local.
        if (Url.IsLocalUrl(returnUrl))
        {
            BackUrl = returnUrl!;
        }

        return Page();
    }

    /// <summary>
    /// Staff means an authenticated, MFA-satisfied principal in Owner, Admin or Manager; a role
    /// alone does not count.
    /// </summary>
    private static bool IsStaff(ClaimsPrincipal user) =>
        user.Identity?.IsAuthenticated == true && user.HasMfa()
        && (user.IsInRole("Owner") || user.IsInRole("Admin") || user.IsInRole("Manager"));
}
