using System.Security.Claims;
using CustomerPortal.Data;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services;

// The staff sign-in restrictions, enforced on both sides where the admin switches them.
//
// The network one is a page, not 404: the admin page cannot switch the restriction off from
// outside, so a denied staff member is told where the problem is.
//
// Both run on every request: one guards the admin and Microsoft sign-in paths, the other checks
// the session of a signed-in staff member.
public static class StaffAccessGate
{
    // The page a staff member is shown when the network list turns them away.
    public const string NotAvailablePath = "/Account/NotAvailable";

    public const string MicrosoftOnlyLoginPath = "/Account/Login?staff=microsoft";

    public static Task RememberConnectionAddressAsync(HttpContext context, RequestDelegate next)
    {
        // The address is captured as it stood when this step ran; where this sits among the other
        // middleware decides which address it holds.
        context.Items["portal.connection-address"] = context.Connection.RemoteIpAddress;
        return next(context);
    }

    public static async Task NetworkPathGateAsync(HttpContext context, RequestDelegate next)
    {
        var path = context.Request.Path;
        // Only these two paths are checked against the network list here; all other pages rely on
        // SessionGateAsync, which only covers signed-in staff who have MFA.
        var controlled = path.StartsWithSegments("/Admin", StringComparison.OrdinalIgnoreCase)
            || path.StartsWithSegments("/Account/MicrosoftSignIn", StringComparison.OrdinalIgnoreCase);
        if (controlled)
        {
            var access = await context.RequestServices.GetRequiredService<StaffAccess>().GetAsync(context.RequestAborted);
            if (!access.IsAllowed(StaffAccess.ClientAddress(context)))
            {
                // A rewrite, not a redirect: the address these pages live at stays what was asked
                // for, and no query carries an address the log would then have to hide.
                ShowNotAvailable(context);
            }
        }
        // After a rewrite the pipeline carries on as normal, so the not-available page is served
        // in place of the page that was asked for.
        await next(context);
    }

    public static async Task SessionGateAsync(HttpContext context, RequestDelegate next)
    {
        var user = context.User;
        // Requests without a staff identity, or with no MFA yet, skip both checks. A password-only
        // step of a sign-in is therefore not ended here.
        if (!StaffAccess.IsStaff(user) || !Policies.HasMfa(user) || IsExempt(context.Request.Path))
        {
            await next(context);
            return;
        }
        var access = await context.RequestServices.GetRequiredService<StaffAccess>().GetAsync(context.RequestAborted);
        var address = StaffAccess.ClientAddress(context);
        if (!access.IsAllowed(address))
        {
            // A session held on an approved network stays alive on an address that is not; the
            // request is refused rather than the session ended.
            if (IsApi(context.Request.Path))
            {
                await RefuseApiAsync(context);
                return;
            }
            // A redirect is fine in this place because the not-available path is exempt, so
            // following it cannot loop.
            context.Response.Redirect(NotAvailablePath);
            return;
        }
        // This check runs only once the network check has passed, so a member who is both
        // off-network and on a local session is refused, not signed out.
        if (access.MicrosoftOnly && !StaffAccess.IsMicrosoftSession(user))
        {
            // The break-glass account holds a local password by design, so a local session held
            // across the change is ended here the first time it is seen, not on its next
            // password change.
            //
            // The restriction can also change once during a sign-in already in flight, between
            // the password step and the second factor. That sign-in completes for the one
            // request and is ended here on the next.
            if (!(Guid.TryParse(user.FindFirstValue(ClaimTypes.NameIdentifier), out var signedInUser)
                    && access.BreakGlassUserId == signedInUser
                    && access.BreakGlassAllowedFrom(address)))
            {
                await context.RequestServices.GetRequiredService<AuditLog>().WriteAsync(
                    "signin.local_staff_session_ended", null, null, null,
                    new { reason = "staff sign in only with Microsoft 365" }, null, null, context.RequestAborted);
                // The event is logged before the sign-out, so the record is written even if
                // signing out fails afterwards.
                await context.RequestServices.GetRequiredService<SignInManager<AppUser>>().SignOutAsync();
                if (IsApi(context.Request.Path))
                {
                    // The API gets a bare 401 with no redirect, because a script client would not
                    // follow one to a login page.
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                // The fresh page, not back to where the member was: that one is the refused one.
                context.Response.Redirect(MicrosoftOnlyLoginPath);
                return;
            }
        }
        await next(context);
    }

    /// <summary>
    /// These prefixes are matched by whole path segment, so "/css" covers "/css/site.css" but not
    /// "/cssx".
    /// </summary>
    private static readonly string[] StaticPrefixes = ["/css", "/js", "/img", "/lib", "/favicon.ico", "/theme.css", "/_content"];

    // The one page that can greet a member the network list turns away, plus what every anonymous
    // page needs in order to render at all: sign out, the sign-in pages themselves, the language
    // switch, the theme, the health probe, static files.
    private static bool IsExempt(PathString path) =>
        path.StartsWithSegments(NotAvailablePath, StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/Account/Logout", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/Account/Login", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/Account/Language", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/branding", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/health", StringComparison.OrdinalIgnoreCase)
        || StaticPrefixes.Any(p => path.StartsWithSegments(p, StringComparison.OrdinalIgnoreCase));

    // Send the request to the not-available page. Not a redirect: the browser keeps the address
    // it asked for and no query carries one.
    private static void ShowNotAvailable(HttpContext context)
    {
        context.Request.Path = NotAvailablePath;
        context.Request.QueryString = QueryString.Empty;
        // The method is forced to GET so that a refused POST still reaches the page handler, which
        // only serves GET.
        context.Request.Method = HttpMethods.Get;
    }

    // The API answers with a JSON error, with the reason in the member's language.
    private static async Task RefuseApiAsync(HttpContext context)
    {
        var localizer = context.RequestServices.GetRequiredService<IStringLocalizer<SharedResource>>();
        // The status code is set before the body is written, because once the response has started
        // it can no longer change.
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        await context.Response.WriteAsJsonAsync(
            new { error = localizer["Not available from this network"].Value, code = "network" },
            context.RequestAborted);
    }

    private static bool IsApi(PathString path) => path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase);
}
