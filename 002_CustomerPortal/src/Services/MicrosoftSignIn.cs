/*
 * Runs staff sign-in with a Microsoft work account on top of the Microsoft 365 settings store and
 * the portal's user accounts. The owner's choices and the test-sign-in history are kept as
 * settings under keys that all begin with "SignIn:Microsoft", and GetStatusAsync reads them in one
 * query to build a Status. The test sign-in follows a set order. RecordTestStartedAsync stores an
 * open Attempt, then RecordTestFailedAsync or RecordTestAsync closes it, and only a successful
 * RecordTestAsync writes the Test record that lets SaveSettingsAsync switch the sign-in on. After
 * sign-in, MatchAsync turns Microsoft's claims into a portal account and may link it; UnlinkAsync
 * removes that link again.
 */
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using CustomerPortal.Data;
using CustomerPortal.Services.M365;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace CustomerPortal.Services;

/// <summary>
/// Staff sign-in with their Microsoft 365 work account: the owner's settings, the test sign-in
/// that must have worked before it can be switched on, and matching the account Microsoft
/// vouched for with a staff account of the portal (linked by object ID, or the first time by
/// email address).
/// </summary>
public class MicrosoftSignIn(
    AppDbContext db,
    MicrosoftSettingsStore microsoftSettings,
    UserManager<AppUser> users,
    AuthenticatorEnrolment enrolment,
    AuditLog audit,
    IHttpContextAccessor http,
    IOptions<PortalOptions> portal,
    TimeProvider clock)
{
    /// <summary>
    /// Every key shares the prefix "SignIn:Microsoft", so the StartsWith query in GetStatusAsync
    /// picks up all five in one round trip; a new key without that prefix would be missed there.
    /// </summary>
    public const string EnabledKey = "SignIn:Microsoft";
    public const string TrustMfaKey = "SignIn:MicrosoftTrustMfa";
    public const string AutomaticKey = "SignIn:MicrosoftAutomatic";
    /// <summary>
    /// LastTestKey holds a serialized Test and LastAttemptKey a serialized Attempt; Read&lt;T&gt;
    /// turns a missing or unreadable value into null instead of throwing.
    /// </summary>
    public const string LastTestKey = "SignIn:MicrosoftLastTest";
    public const string LastAttemptKey = "SignIn:MicrosoftLastAttempt";

    /// <summary>Where Microsoft's sign-in lives; the start sets it from Microsoft:LoginBase.</summary>
    public static string LoginBase { get; set; } = "https://login.microsoftonline.com";

    /// <summary>What the sign-in asks: who signed in, and their own profile.</summary>
    public static readonly string[] Scopes = ["openid", "profile", "email", "User.Read"];

    /// <summary>How long a browser that signed in with Microsoft is offered the automatic sign-in.</summary>
    public static readonly TimeSpan RememberFor = TimeSpan.FromDays(365);

    /// <summary>
    /// GetStatusAsync derives this from the credentials that are not retired: Active when any of
    /// them is active, Pending when some exist but none is active, None when there are none.
    /// </summary>
    public enum CertificateState { None, Pending, Active }

    /// <summary>The step that still stands between the settings and switching the sign-in on.</summary>
    public enum Step { None, Connect, PublicAddress, SetupScript, Test }

    /// <summary>A test sign-in that worked, with the settings it worked for.</summary>
    public sealed record Test(DateTimeOffset At, string? By, string? TenantId, string? ClientId, string? RedirectUri);

    /// <summary>The last test sign-in that was started, and how it ended.</summary>
    public sealed record Attempt(DateTimeOffset StartedAt, string? By, DateTimeOffset? FinishedAt = null,
        bool Succeeded = false, string? Error = null, string? Code = null, string? Description = null)
    {
        /// <summary>
        /// An attempt is open from RecordTestStartedAsync until one of the two Record methods sets
        /// FinishedAt.
        /// </summary>
        public bool Finished => FinishedAt is not null;
    }

    /// <summary>
    /// Enabled is only the stored switch; Active below also requires that the settings still allow
    /// it, so a later settings change turns the sign-in off in effect without rewriting the switch.
    /// </summary>
    public sealed record Status(bool Enabled, bool TrustMicrosoftMfa, bool SignInAutomatically,
        bool Microsoft365Connected, CertificateState Certificate, IReadOnlyList<string> MissingForTest,
        string RedirectUri, string? TenantIdValue, string? ClientIdValue, Test? LastTest, Attempt? LastAttempt)
    {
        /// <summary>
        /// MissingForTest holds the names "TenantId", "ClientId", "Certificate" and
        /// "PublicAddress", so a test is possible only when none of them is missing.
        /// </summary>
        public bool CanTest => MissingForTest.Count == 0;

        /// <summary>
        /// Tenant and client are compared without case, and the redirect address through
        /// SameAddress, so an address with a trailing slash matches the same address without one.
        /// Changing any of the three after a test voids that test.
        /// </summary>
        public bool TestMatchesSettings => LastTest is { } t
            && string.Equals(t.TenantId, TenantIdValue, StringComparison.OrdinalIgnoreCase)
            && string.Equals(t.ClientId, ClientIdValue, StringComparison.OrdinalIgnoreCase)
            && SameAddress(t.RedirectUri, RedirectUri);

        /// <summary>
        /// Switching on requires both a complete configuration and a test that worked for exactly
        /// these values.
        /// </summary>
        public bool CanEnable => CanTest && TestMatchesSettings;

        /// <summary>On, and shown on the sign-in page.</summary>
        public bool Active => Enabled && CanEnable;

        /// <summary>
        /// The checks run in priority order. For example, missing ["Certificate", "PublicAddress"]
        /// gives Connect, and missing ["PublicAddress"] alone gives PublicAddress. With nothing
        /// missing, an open attempt or a failed one with either of the two listed codes gives
        /// SetupScript. Otherwise it is None when the last test matches and Test when it does not.
        /// </summary>
        public Step MissingStep =>
            MissingForTest.Any(m => m != "PublicAddress") ? Step.Connect
            : MissingForTest.Count > 0 ? Step.PublicAddress
            : LastAttempt is { Finished: false } || LastAttempt is { Succeeded: false, Code: "50011" or "900971" } ? Step.SetupScript
            : TestMatchesSettings ? Step.None : Step.Test;
    }

    /// <summary>The outcome of matching the account Microsoft vouched for.</summary>
    public sealed record Match(bool Succeeded, string? Message = null, AppUser? User = null,
        string? MicrosoftUserName = null, bool NewlyLinked = false, bool NeedsPortalCode = true,
        bool SetUpAuthenticator = false);

    /// <summary>Whether Microsoft sign-in is offered to an account under the staff access settings.</summary>
    public sealed record Offer(StaffAccessSettings Settings)
    {
        /// <summary>
        /// A linked account is always offered Microsoft sign-in. Under MicrosoftOnly, every account
        /// that is not a customer is offered it too, except the break-glass user.
        /// </summary>
        public bool Offered(AppUser user) => Signs(user)
            || (Settings.MicrosoftOnly && user.UserType != UserType.Customer && Settings.BreakGlassUserId != user.Id);
    }

    /// <summary>
    /// Without staff access settings there is no Offer at all, rather than one that refuses
    /// everyone.
    /// </summary>
    public Offer? For(StaffAccessSettings? settings) => settings is null ? null : new Offer(settings);

    // ----- Static helpers -----

    public static string Authority(string tenant) => LoginBase.TrimEnd('/') + "/" + tenant + "/v2.0";

    /// <summary>The address Microsoft sends people back to: the public address where it is set,
    /// otherwise the address of the request.</summary>
    public static string RedirectUri(string? publicBaseUrl, HttpRequest? request)
    {
        // GetLeftPart(Authority) keeps only scheme, host and port, so any path in the public base
        // address is dropped. Without a valid public address, the current request's scheme and
        // host are used instead.
        var root = Uri.TryCreate(publicBaseUrl, UriKind.Absolute, out var configured)
            ? configured.GetLeftPart(UriPartial.Authority)
            : request is null ? "" : request.Scheme + "://" + request.Host.Value;
        // With neither a public address nor a request, the result is empty, and GetStatusAsync
        // reports that as "PublicAddress" missing.
        return root.Length == 0 ? "" : root.TrimEnd('/') + "/signin-microsoft";
    }

    /// <summary>
    /// This uses the configured public address and the current HTTP request, if there is one, so
    /// the same settings can give different results inside and outside a request.
    /// </summary>
    public string RedirectUri() => RedirectUri(portal.Value.PublicBaseUrl, http.HttpContext?.Request);

    /// <summary>
    /// Two nulls count as the same address.
    /// </summary>
    public static bool SameAddress(string? a, string? b) =>
        string.Equals(a?.TrimEnd('/'), b?.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the account is linked to a Microsoft account.</summary>
    public static bool Signs(AppUser user) => !string.IsNullOrEmpty(user.MicrosoftObjectId);

    /// <summary>The certificate of the Microsoft 365 connection as a signed client assertion
    /// for the token endpoint.</summary>
    public static string ClientAssertion(string clientId, string tokenEndpoint, X509Certificate2 certificate, DateTimeOffset now)
    {
        // The assertion is signed RS256 with the certificate's key. Issuer and subject are the
        // client id, the audience is the token endpoint, and a fresh jti is used each time. It is
        // valid from now for ten minutes.
        var credentials = new X509SigningCredentials(certificate, SecurityAlgorithms.RsaSha256);
        return new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = clientId,
            Audience = tokenEndpoint,
            Claims = new Dictionary<string, object>
            {
                ["sub"] = clientId,
                ["jti"] = Guid.NewGuid().ToString(),
            },
            IssuedAt = now.UtcDateTime,
            NotBefore = now.UtcDateTime,
            Expires = now.AddMinutes(10).UtcDateTime,
            // The handler puts the certificate's thumbprint (x5t) in the header itself.
            SigningCredentials = credentials,
        });
    }

    // ----- Settings and status -----

    public async Task<Status> GetStatusAsync(CancellationToken ct = default)
    {
        // AsNoTracking is used because the values are only read here; writes go through the
        // settings store.
        var values = await db.Settings.AsNoTracking()
            .Where(s => s.Key.StartsWith("SignIn:Microsoft"))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);
        var settings = await microsoftSettings.GetAsync(ct);
        // Retired credentials are left out, so an account with only retired certificates counts as
        // None.
        var certificates = await db.GraphCredentials.AsNoTracking()
            .Where(c => c.Status != GraphCredentialStatus.Retired).Select(c => c.Status).ToListAsync(ct);
        var certificate = certificates.Contains(GraphCredentialStatus.Active) ? CertificateState.Active
            : certificates.Count > 0 ? CertificateState.Pending : CertificateState.None;
        var redirectUri = RedirectUri();

        // A tenant or client id that is set but is not a Guid counts as missing, the same as an
        // empty one.
        var missing = new List<string>();
        if (!Guid.TryParse(settings.TenantId, out _)) missing.Add("TenantId");
        if (!Guid.TryParse(settings.ClientId, out _)) missing.Add("ClientId");
        if (certificate != CertificateState.Active) missing.Add("Certificate");
        if (redirectUri.Length == 0) missing.Add("PublicAddress");

        // Enabled is true only for the exact stored value "true". Trusting Microsoft MFA and
        // automatic sign-in are on unless stored as "false", so a missing key means on.
        return new Status(
            values.GetValueOrDefault(EnabledKey) == "true",
            values.GetValueOrDefault(TrustMfaKey) != "false",
            values.GetValueOrDefault(AutomaticKey) != "false",
            await microsoftSettings.IsConnectedAsync(ct),
            certificate, missing, redirectUri,
            settings.TenantId?.Trim(), settings.ClientId?.Trim(),
            Read<Test>(values.GetValueOrDefault(LastTestKey)),
            Read<Attempt>(values.GetValueOrDefault(LastAttemptKey)));
    }

    public async Task<bool> IsActiveAsync(CancellationToken ct = default) => (await GetStatusAsync(ct)).Active;

    /// <summary>
    /// The property pattern is true only when the sign-in is Active and automatic sign-in is also
    /// allowed.
    /// </summary>
    public async Task<bool> IsAutomaticActiveAsync(CancellationToken ct = default) =>
        await GetStatusAsync(ct) is { Active: true, SignInAutomatically: true };

    /// <summary>Saves the owner's choices; switching on is refused until a test worked with the
    /// current settings.</summary>
    public async Task<bool> SaveSettingsAsync(bool enabled, bool trustMicrosoftMfa, Guid userId,
        bool allowSignInAutomatically = true, CancellationToken ct = default)
    {
        // The status is read before anything is written, and switching on without CanEnable
        // returns false with nothing stored or audited. Switching off is always allowed.
        var status = await GetStatusAsync(ct);
        if (enabled && !status.CanEnable)
            return false;

        // The |= operator evaluates both sides, so all three values are written even once one has
        // changed; changed is true if any one of them differed.
        var changed = await microsoftSettings.SetAsync(EnabledKey, enabled ? "true" : "false", userId, ct);
        changed |= await microsoftSettings.SetAsync(TrustMfaKey, trustMicrosoftMfa ? "true" : "false", userId, ct);
        changed |= await microsoftSettings.SetAsync(AutomaticKey, allowSignInAutomatically ? "true" : "false", userId, ct);
        if (changed)
            audit.Add("signin_settings.changed", null, null, null, new
            {
                microsoft = new { before = status.Enabled, after = enabled },
                trustMicrosoftMfa = new { before = status.TrustMicrosoftMfa, after = trustMicrosoftMfa },
                automatic = new { before = status.SignInAutomatically, after = allowSignInAutomatically },
            });
        // This one save comes after the audit entry is added, so both are committed in the same
        // call.
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>Without a tenant ID, the domain of the signed-in owner's address tells which
    /// tenant the office's Microsoft 365 is.</summary>
    public async Task ResolveTenantDomainAsync(ITenantLookup lookup, Guid userId, CancellationToken ct = default)
    {
        var settings = await microsoftSettings.GetAsync(ct);
        // An existing tenant id is never overwritten here.
        if (!string.IsNullOrWhiteSpace(settings.TenantId))
            return;
        var email = await db.Users.AsNoTracking().Where(u => u.Id == userId).Select(u => u.Email).SingleOrDefaultAsync(ct);
        var at = email?.LastIndexOf('@') ?? -1;
        if (at < 0)
            return;
        try
        {
            // A null answer, meaning the authority did not know the domain, leaves the tenant id
            // unset.
            if (await lookup.FindTenantIdAsync(email![(at + 1)..], ct) is { } tenant)
                await microsoftSettings.SetAsync(MicrosoftSettingsStore.TenantIdKey, tenant, userId, ct);
        }
        catch (HttpRequestException)
        {
            // Unknown for now; the owner can still type the tenant ID.
        }
    }

    // ----- The test sign-in -----

    public async Task RecordTestStartedAsync(Guid userId, string? by, CancellationToken ct = default)
    {
        // A new attempt replaces any earlier one and stays open, with no FinishedAt, so
        // MissingStep shows SetupScript until it is finished.
        await microsoftSettings.SetAsync(LastAttemptKey, JsonSerializer.Serialize(new Attempt(clock.GetUtcNow(), by)), userId, ct);
        await db.SaveChangesAsync(ct);
    }

    public async Task RecordTestFailedAsync(MicrosoftSignInErrors.Details error, Guid? userId, CancellationToken ct = default)
    {
        // If no start was recorded or it cannot be read, the failure is stored on a new attempt
        // dated now with no starter.
        var started = Read<Attempt>(await ValueAsync(LastAttemptKey, ct)) ?? new Attempt(clock.GetUtcNow(), null);
        await microsoftSettings.SetAsync(LastAttemptKey, JsonSerializer.Serialize(started with
        {
            FinishedAt = clock.GetUtcNow(), Succeeded = false,
            Error = error.Error, Code = error.Code, Description = error.Description,
        }), userId, ct);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Records a test that came back from Microsoft. Returns the problem, or null when
    /// it answered for the tenant and app of the settings.</summary>
    public async Task<string?> RecordTestAsync(ClaimsPrincipal principal, Guid? userId, string? redirectUri = null,
        CancellationToken ct = default)
    {
        var settings = await microsoftSettings.GetAsync(ct);
        var tenant = principal.FindFirstValue("tid");
        var client = principal.FindFirstValue("aud");
        var now = clock.GetUtcNow();
        var by = principal.FindFirstValue("preferred_username") ?? principal.FindFirstValue("email");
        // It is a problem when the token's tid differs from the configured tenant. For aud, only a
        // present value is compared with the client id; a token without aud passes that part.
        var problem = !string.Equals(tenant, settings.TenantId?.Trim(), StringComparison.OrdinalIgnoreCase)
            || (client is not null && !string.Equals(client, settings.ClientId?.Trim(), StringComparison.OrdinalIgnoreCase))
            ? MicrosoftSignInErrors.WrongAppProblem
            : null;

        // The open attempt is closed with the outcome, and any Code or Description left over from
        // an earlier failure is cleared.
        var started = Read<Attempt>(await ValueAsync(LastAttemptKey, ct)) ?? new Attempt(now, by);
        await microsoftSettings.SetAsync(LastAttemptKey, JsonSerializer.Serialize(started with
        {
            FinishedAt = now, Succeeded = problem is null, Error = problem is null ? null : "wrong_app",
            Code = null, Description = null,
        }), userId, ct);
        // Only a clean result writes a Test. It records the starter if known, else the signed-in
        // name, and the redirect address that was passed in or else the current one, which
        // TestMatchesSettings later compares.
        if (problem is null)
            await microsoftSettings.SetAsync(LastTestKey, JsonSerializer.Serialize(
                new Test(now, started.By ?? by, settings.TenantId?.Trim(), settings.ClientId?.Trim(), redirectUri ?? RedirectUri())), userId, ct);
        audit.Add(problem is null ? "signin.microsoft_test_worked" : "signin.microsoft_test_failed", null, null, null,
            new { by, tenant, problem });
        await db.SaveChangesAsync(ct);
        return problem;
    }

    // ----- Matching and linking -----

    /// <summary>Finds the staff account for the Microsoft account: the linked one, otherwise the
    /// one staff account with the same address, which is then linked. For "link", the signed-in
    /// account is linked.</summary>
    public async Task<Match> MatchAsync(ClaimsPrincipal principal, string purpose, Guid? linkTo, CancellationToken ct = default)
    {
        // The object id is what links an account; the name is only used for the first match by
        // email and for display.
        var oid = principal.FindFirstValue("oid");
        var tid = principal.FindFirstValue("tid");
        var name = principal.FindFirstValue("preferred_username") ?? principal.FindFirstValue("email");
        var settings = await microsoftSettings.GetAsync(ct);
        // Claims from another tenant, or without an object id, are refused before any account is
        // looked up.
        if (string.IsNullOrEmpty(oid) || !string.Equals(tid, settings.TenantId?.Trim(), StringComparison.OrdinalIgnoreCase))
            return await RefuseAsync("This Microsoft account isn't part of your organization.", name, purpose);

        // SingleOrDefaultAsync throws if two accounts carry the same object id, so a link is
        // expected to be unique.
        var linked = await db.Users.SingleOrDefaultAsync(u => u.MicrosoftObjectId == oid, ct);
        AppUser? user;
        var newly = false;
        // For "link", the target is the signed-in account. It may not take an object id already
        // held by another account, and it may not replace its own different link.
        if (purpose == "link")
        {
            user = linkTo is { } id ? await db.Users.SingleOrDefaultAsync(u => u.Id == id, ct) : null;
            if (user is null)
                return await RefuseAsync("There is no signed-in account to link.", name, purpose);
            if (linked is not null && linked.Id != user.Id)
                return await RefuseAsync("This Microsoft account is already linked to another portal account.", name, purpose);
            if (user.MicrosoftObjectId is not null && user.MicrosoftObjectId != oid)
                return await RefuseAsync("Your account is linked to another Microsoft account. Unlink it first under My account.", name, purpose);
            // Linking an account that already carries this same object id is allowed, but it is
            // not treated as a new link.
            newly = user.MicrosoftObjectId is null;
        }
        else if (linked is not null)
        {
            user = linked;
        }
        else
        {
            // Without a link, exactly one account with the normalized email must exist. Zero or
            // several matches are refused with different messages, and so is an account already
            // linked to another Microsoft account.
            if (string.IsNullOrEmpty(name))
                return await RefuseAsync("Microsoft didn't tell which email address this account has.", name, purpose);
            var normalized = users.NormalizeEmail(name);
            var candidates = await db.Users.Where(u => u.NormalizedEmail == normalized).ToListAsync(ct);
            if (candidates.Count != 1)
                return await RefuseAsync(candidates.Count == 0
                    ? "There is no staff account with this email address."
                    : "More than one account has this email address. Ask an administrator.", name, purpose);
            user = candidates[0];
            if (user.MicrosoftObjectId is not null)
                return await RefuseAsync("This account is linked to another Microsoft account.", name, purpose);
            newly = true;
        }

        // These checks run after every path, including "link", so a customer account, an account
        // without a staff role, or an inactive account is never accepted or newly linked.
        if (user.UserType == UserType.Customer || !StaffAccess.IsStaffRole(await users.GetRolesAsync(user)))
            return await RefuseAsync("Only staff can sign in with Microsoft. Sign in with your email address and password.", name, purpose);
        if (!user.IsActive)
            return await RefuseAsync("This account can't sign in at the moment. Ask an administrator.", name, purpose);

        // The link fields and their audit entry are set only for a new link. An existing link just
        // picks up a changed sign-in name.
        if (newly)
        {
            user.MicrosoftObjectId = oid;
            user.MicrosoftTenantId = tid;
            user.MicrosoftUserName = name;
            user.MicrosoftLinkedAt = clock.GetUtcNow();
            audit.Add("signin.microsoft_linked", user.CustomerId, "AppUser", user.Id.ToString(), new { user.Email, microsoft = name });
        }
        else if (name is not null && user.MicrosoftUserName != name)
        {
            user.MicrosoftUserName = name;
        }
        // The time of this Microsoft sign-in is stored in round-trip ("O") format under the user's
        // own key.
        await microsoftSettings.SetAsync(StaffAccess.MicrosoftSignedInKey(user.Id), clock.GetUtcNow().ToString("O"), user.Id, ct);
        await db.SaveChangesAsync(ct);

        // The status is read again after the save so that the trust setting is the current one.
        var status = await GetStatusAsync(ct);
        // The portal code is skipped only when trusting Microsoft MFA is on and a portal_ms_amr
        // claim says "mfa". Either one alone still requires the code.
        var microsoftMfa = principal.FindAll("portal_ms_amr").Any(c => c.Value == "mfa");
        // Setting up an authenticator is offered only at sign-in, not when linking, and only to an
        // account without two-factor authentication that the enrolment service allows.
        var setUp = purpose != "link" && !user.TwoFactorEnabled && await enrolment.IsAllowedViaMicrosoftAsync(user);
        return new Match(true, null, user, name, newly,
            NeedsPortalCode: !(status.TrustMicrosoftMfa && microsoftMfa), SetUpAuthenticator: setUp);
    }

    /// <summary>Removes the link to a Microsoft account. False when there was none.</summary>
    public async Task<bool> UnlinkAsync(Guid userId, CancellationToken ct = default)
    {
        var user = await db.Users.SingleOrDefaultAsync(u => u.Id == userId, ct);
        // A missing user and an unlinked user both give false, and nothing is audited in either
        // case.
        if (user?.MicrosoftObjectId is null)
            return false;
        // The old name is kept before it is cleared so that the audit entry can say which
        // Microsoft account was unlinked.
        var was = user.MicrosoftUserName;
        user.MicrosoftObjectId = null;
        user.MicrosoftTenantId = null;
        user.MicrosoftUserName = null;
        user.MicrosoftLinkedAt = null;
        audit.Add("signin.microsoft_unlinked", user.CustomerId, "AppUser", user.Id.ToString(), new { user.Email, microsoft = was });
        await db.SaveChangesAsync(ct);
        return true;
    }

    // ----- Internals -----

    private async Task<Match> RefuseAsync(string message, string? name, string purpose)
    {
        // Refusals are written with WriteAsync rather than Add, because MatchAsync returns right
        // after without reaching its own save.
        await audit.WriteAsync("signin.microsoft_refused", null, null, null, new { reason = message, purpose, microsoft = name });
        return new Match(false, message, MicrosoftUserName: name);
    }

    private static T? Read<T>(string? json) where T : class
    {
        // Empty or malformed JSON gives null; any exception other than JsonException from
        // deserializing still propagates.
        if (string.IsNullOrEmpty(json)) return null;
        try { return JsonSerializer.Deserialize<T>(json); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// This reads one raw setting straight from the table; SingleOrDefaultAsync gives null when the
    /// key is absent.
    /// </summary>
    private async Task<string?> ValueAsync(string key, CancellationToken ct) =>
        await db.Settings.AsNoTracking().Where(s => s.Key == key).Select(s => s.Value).SingleOrDefaultAsync(ct);
}
