using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;

namespace CustomerPortal.Services;

/// <summary>
///     Role names and route policies.
/// </summary>
public static class Policies
{
    public const string Staff = "Staff";
    public const string Admin = "Admin";
    public const string Owner = "Owner";
    public const string Customer = "Customer";
    public const string External = "External";

    /// <summary>
    /// True only for a principal carrying the amr claim with the value mfa.
    /// </summary>
    public static bool HasMfa(this ClaimsPrincipal user)
    {
        return user.HasClaim(AmrClaim, MfaValue);
    }

    /// <summary>The claim set after signing in with a second factor.</summary>
    public const string AmrClaim = "amr";

    public const string MfaValue = "mfa";

    public static void Configure(AuthorizationOptions options)
    {
        // Every policy requires the second-factor claim as well as the role, so a signed-in
        // account without it is forbidden rather than challenged.
        options.AddPolicy(Staff, p => p
            .RequireAuthenticatedUser()
            .RequireRole(Owner, Admin, "Manager")
            .RequireClaim(AmrClaim, MfaValue));
        options.AddPolicy(Admin, p => p
            .RequireAuthenticatedUser()
            .RequireRole(Owner, Admin)
            .RequireClaim(AmrClaim, MfaValue));
        // Owner is listed in the Staff and Admin policies too, so each higher role passes the
        // lower policies.
        options.AddPolicy(Owner, p => p
            .RequireAuthenticatedUser()
            .RequireRole(Owner)
            .RequireClaim(AmrClaim, MfaValue));
        options.AddPolicy(Customer, p => p
            .RequireAuthenticatedUser()
            .RequireRole(Customer)
            .RequireClaim(AmrClaim, MfaValue)); // MFA is mandatory for customers too.
        options.AddPolicy(External, p => p
            .RequireAuthenticatedUser()
            .RequireRole(External)
            .RequireClaim(AmrClaim, MfaValue));
    }
}

/// <summary>
///     A forbidden decision for an account that still has to enrol a second factor goes to the page
///     where that can happen. The error page is for other kinds of refusals.
/// </summary>
public class MfaEnrollmentResultHandler : IAuthorizationMiddlewareResultHandler
{
    /// <summary>
    /// Anything not handled here goes to the framework's own handler, keeping its challenge and
    /// forbid behaviour.
    /// </summary>
    private readonly AuthorizationMiddlewareResultHandler _default = new();

    public Task HandleAsync(RequestDelegate next, HttpContext context,
        AuthorizationPolicy policy, PolicyAuthorizationResult authorizeResult)
    {
        // Only an authenticated account without the claim is redirected; unauthenticated requests
        // and accounts that already have a second factor keep the normal result.
        if (authorizeResult.Forbidden
            && (context.User.Identity?.IsAuthenticated ?? false)
            && !context.User.HasMfa())
        {
            context.Response.Redirect("/Account/EnableAuthenticator");
            return Task.CompletedTask;
        }

        return _default.HandleAsync(next, context, policy, authorizeResult);
    }
}
