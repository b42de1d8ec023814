/*
 * Signs the current user out on POST. For an authenticated user it first records the logout on the
 * customer profile and in the audit log. It then detaches operations alerts and, depending on
 * whether the login was local, either clears the local binding and external cookies or builds an
 * OIDC end-session URL. Last, it removes the application cookie and redirects.
 */
using System.Security.Claims;
using CustomerPortal.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace CustomerPortal.Pages.Account;

[AllowAnonymous]
public sealed class LogoutModel(
    AuditLogger audit,
    CustomerProfileService customerProfile,
    OperationsAlertService operationsAlerts,
    LocalLoginService local,
    OidcSignOnService oidc) : PageModel
{
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> OnPostAsync()
    {
        if (User.Identity?.IsAuthenticated == true)
        {
            string? clientIp = HttpContext.GetClientIp();
            string? localSessionId = User.FindFirstValue(LocalSessionClaims.Type);
            // The profile is touched only when no local-session claim exists and the name
            // identifier parses as a Guid.
            if (localSessionId is null && Guid.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out Guid localId))
                await customerProfile.TouchLoginAsync(localId, clientIp, Request.GetUserAgent(), null, LoginMethods.Logout);

            await audit.RecordAsync(HttpContext, AuditActions.Logout, "auth", localId: User.FindFirstValue(ClaimTypes.NameIdentifier),
                email: User.FindFirstValue(ClaimTypes.Email) ?? User.FindFirstValue(ClaimTypes.Upn), saasStatus: SaasStatuses.Success);
        }
        OperationsAlertSource.Detach(HttpContext);
        await operationsAlerts.DisconnectFailedAccessSessionAsync(HttpContext);

        string? endSessionUrl = null;
        string? localLogoutSessionId = User.FindFirstValue(LocalSessionClaims.Type);
        if (local.IsLocalLogin(User))
        {
            // A missing session id skips clearing the binding cookie, but the external sign-out
            // below still runs.
            if (localLogoutSessionId is not null)
                SamlSignOnService.ClearBindingCookie(HttpContext, localLogoutSessionId);
            await HttpContext.SignOutAsync(IdentityConstants.ExternalScheme);
        }
        else
            endSessionUrl = await oidc.BuildEndSessionUrlAsync(HttpContext);

        // Runs on both paths, after the scheme-specific cleanup.
        await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        // If Url.Page cannot resolve the Index page, the redirect goes to "/".
        return endSessionUrl is not null ? Redirect(endSessionUrl) : LocalRedirect(Url.Page("/Account/Index") ?? "/");
    }
}
