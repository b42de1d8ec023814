using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Http;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using CustomerPortal.Services.M365;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services;

/// <summary>
/// The OpenID Connect scheme of the portal, configured from the
/// Microsoft 365 settings - with the certificate of the Microsoft 365
/// connection as a client assertion; the scheme's secret stays empty.
///
/// A tenant or client ID that does not parse as a Guid gets the all-zero
/// value: the authority is then not a real tenant, and no code or token can
/// come back to the handler.
/// </summary>
public class MicrosoftSignInOptionsSetup(IServiceScopeFactory scopes, IOptions<PortalOptions> portal)
    : IConfigureNamedOptions<OpenIdConnectOptions>, IConfigureOptions<OpenIdConnectOptions>
{
    private const string NoTenant = "00000000-0000-0000-0000-000000000000";

    public void Configure(OpenIdConnectOptions options) =>
        Configure(Options.DefaultName, options);

    public void Configure(string? name, OpenIdConnectOptions o)
    {
        // Every other OpenID Connect scheme is left untouched.
        if (name != "Microsoft")
            return;

        // The settings store is scoped, while this setup runs outside a request scope, so it gets
        // a scope of its own. The call blocks because options setup is synchronous.
        using var scope = scopes.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<MicrosoftSettingsStore>()
            .GetAsync().GetAwaiter().GetResult();

        // Guid.ToString gives the lower-case hyphenated form, which EnsureCurrent compares
        // against.
        var tenant = Guid.TryParse(settings.TenantId, out var t) ? t.ToString() : NoTenant;

        o.Authority = MicrosoftSignIn.Authority(tenant);
        o.ClientId = Guid.TryParse(settings.ClientId, out var c) ? c.ToString() : NoTenant;

        // No secret: the certificate is sent as a client assertion instead.
        o.ClientSecret = null;
        o.ResponseType = OpenIdConnectResponseType.Code;
        o.UsePkce = true;
        o.CallbackPath = "/signin-microsoft";
        o.SignInScheme = Microsoft.AspNetCore.Identity.IdentityConstants.ExternalScheme;

        o.Scope.Clear();
        foreach (var scopeName in MicrosoftSignIn.Scopes)
            o.Scope.Add(scopeName);

        o.SaveTokens = false;
        o.GetClaimsFromUserInfoEndpoint = false;
        // Claims keep their JWT names, such as oid and tid, which the token-validated event looks
        // up.
        o.MapInboundClaims = false;
        o.ClaimActions.Remove("aud");
        o.TokenValidationParameters.ValidateIssuer = true;
        // Tokens must come from the same tenant the authority names, so a token of another tenant
        // is refused.
        o.TokenValidationParameters.ValidIssuer = MicrosoftSignIn.Authority(tenant);
        o.TokenValidationParameters.NameClaimType = "preferred_username";

        o.CorrelationCookie.SecurePolicy = CookieSecurePolicy.Always;
        o.NonceCookie.SecurePolicy = CookieSecurePolicy.Always;

        o.RemoteSignOutPath = "/signout-microsoft";

        // The same redirect URI for every start of a sign-in, so that one
        // redirect URI has to be registered at Microsoft.
        o.Events.OnRedirectToIdentityProvider = context =>
        {
            // The portal's public base URL is used so the address matches what is registered at
            // Microsoft even behind a proxy.
            context.ProtocolMessage.RedirectUri =
                MicrosoftSignIn.RedirectUri(portal.Value.PublicBaseUrl, context.Request);

            // Kept in the properties so the token request later uses the same redirect URI as the
            // authorization request.
            context.Properties.Items["redirect_uri"] =
                context.ProtocolMessage.RedirectUri;

            // A link goes to the account picker; the automatic attempt asks
            // no question at all.
            if (context.Properties.Items.TryGetValue("purpose", out var purpose))
            {
                // Prompt none makes Microsoft fail instead of asking, which then lands in the
                // remote failure handler and pauses the attempt.
                if (purpose == "link")
                    context.ProtocolMessage.Prompt = "select_account";
                else if (purpose == "automatic")
                    context.ProtocolMessage.Prompt = "none";
            }

            return Task.CompletedTask;
        };

        o.Events.OnAuthorizationCodeReceived = async context =>
        {
            var services = context.HttpContext.RequestServices;
            // Loaded per code exchange and disposed afterwards; without an active certificate the
            // sign-in fails with this exception.
            using var certificate = await services.GetRequiredService<GraphCertificateStore>()
                .LoadForSignInAsync(null, context.HttpContext.RequestAborted)
                ?? throw new InvalidOperationException("The Microsoft 365 connection has no active certificate.");

            var request = context.TokenEndpointRequest!;
            var configuration = await context.Options.ConfigurationManager!
                .GetConfigurationAsync(context.HttpContext.RequestAborted);

            // Microsoft accepts only one kind of client authentication, so the secret is cleared
            // before the assertion is set.
            request.ClientSecret = null;
            request.ClientAssertionType = "urn:ietf:params:oauth:client-assertion-type:jwt-bearer";
            request.ClientAssertion = MicrosoftSignIn.ClientAssertion(
                context.Options.ClientId!, configuration.TokenEndpoint!, certificate,
                services.GetRequiredService<TimeProvider>().GetUtcNow());
        };

        // The amr values of the access token go into the identity, but only
        // when the token belongs to the same user (oid) and tenant (tid).
        o.Events.OnTokenValidated = context =>
        {
            var raw = context.TokenEndpointResponse?.AccessToken;
            if (raw is { Length: > 0 } && context.Principal?.Identity is System.Security.Claims.ClaimsIdentity identity)
                try
                {
                    var token = new Microsoft.IdentityModel.JsonWebTokens.JsonWebToken(raw);

                    // amr is copied only if oid and tid of the access token equal those of the ID
                    // token's identity.
                    if (token.TryGetPayloadValue<string>("oid", out var oid)
                        && oid == identity.FindFirst("oid")?.Value
                        && token.TryGetPayloadValue<string>("tid", out var tid)
                        && tid == identity.FindFirst("tid")?.Value)
                        foreach (var amr in token.Claims.Where(c => c.Type == "amr"))
                            identity.AddClaim(new System.Security.Claims.Claim("portal_ms_amr", amr.Value));
                }
                catch (ArgumentException)
                {
                    // Not a token that can be read; amr does not get into
                    // the ticket.
                }
            return Task.CompletedTask;
        };

        o.Events.OnRemoteFailure = async context =>
        {
            var services = context.HttpContext.RequestServices;
            var error = MicrosoftSignInErrors.FromFailure(context.Failure);

            var purpose = context.Properties?.GetString("purpose");

            var returnUrl = ReturnUrlOf(context.Properties?.RedirectUri);

            await services.GetRequiredService<AuditLog>().WriteAsync(
                "signin.microsoft_refused",
                detail: new
                {
                    context = purpose == "automatic"
                        ? "automatic sign-in not possible"
                        : "Microsoft sign-in failed",
                    purpose,
                    error.Error,
                    error.Code,
                    error.Description,
                    failure = context.Failure?.Message[..Math.Min(
                        context.Failure.Message.Length, 300)],
                });

            // The automatic attempt never shows the failure page; its return address is escaped
            // because it came from the properties.
            if (purpose == "automatic")
            {
                // Nobody asked for this attempt: pause it so that it does not
                // retry on every visit, and go back to the login page.
                MicrosoftSignInCookies.Pause(context.Response);
                context.Response.Redirect(
                    "/Account/Login?microsoft=unavailable"
                    + (returnUrl is null ? "" : "&ReturnUrl=" + Uri.EscapeDataString(returnUrl)));
                context.HandleResponse();
                return;
            }

            if (purpose == "link")
            {
                Guid? user = Guid.TryParse(
                    context.Properties?.GetString("user"), out var id)
                    ? id
                    : null;

                await services.GetRequiredService<MicrosoftSignIn>()
                    .RecordTestFailedAsync(error, user);
            }

            var target = "/Account/MicrosoftSignIn?handler=Failed";
            // Error and code are appended unescaped; both passed the token or digits-only check in
            // FromFailure.
            if (error.Error is not null)
                target += "&error=" + error.Error;
            if (error.Code is not null)
                target += "&code=" + error.Code;

            // The return address goes only to the link test, not to an ordinary failed sign-in.
            if (purpose == "link" && returnUrl is not null)
                target += "&returnUrl=" + Uri.EscapeDataString(returnUrl);

            context.Response.Redirect(target);
            context.HandleResponse();
        };
    }

    /// <summary>The local returnUrl of the finish address of a sign-in, or
    /// null if there is none or it is not a local path.</summary>
    private static string? ReturnUrlOf(string? finishUrl)
    {
        var query = finishUrl?.IndexOf('?') ?? -1;
        if (query < 0)
            return null;

        var returnUrl = Microsoft.AspNetCore.WebUtilities.QueryHelpers
            .ParseQuery(finishUrl![query..])
            .GetValueOrDefault("returnUrl").ToString();

        // Only local paths: "//host" and "/\host" would be taken by browsers as another site.
        return returnUrl.StartsWith('/') && !returnUrl.StartsWith("//") && !returnUrl.StartsWith("/\\")
            ? returnUrl
            : null;
    }

    /// <summary>Whether the cached options no longer match the settings; if
    /// so, they are removed from the cache so that they are built again.</summary>
    public static bool EnsureCurrent(IServiceProvider services, MicrosoftSettings settings)
    {
        // Get returns the cached instance; removing it below makes the next Get run Configure
        // again.
        var current = services.GetRequiredService<IOptionsMonitor<OpenIdConnectOptions>>().Get("Microsoft");

        // The settings are trimmed and the tenant lower-cased to match the Guid form that
        // Configure wrote.
        if (!string.Equals(current.ClientId, settings.ClientId?.Trim(), StringComparison.OrdinalIgnoreCase)
            || !string.Equals(current.Authority, MicrosoftSignIn.Authority(settings.TenantId?.Trim().ToLowerInvariant() ?? ""), StringComparison.OrdinalIgnoreCase))
        {
            services.GetRequiredService<IOptionsMonitorCache<OpenIdConnectOptions>>().TryRemove("Microsoft");
            return true;
        }

        return false;
    }
}
