using CustomerPortal.Data;
using CustomerPortal.Services.Branding;
using CustomerPortal.Services.Expiry;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.Licensing;

/// <summary>
/// Reads the installed license, decides its state, and saves a new key.
/// The license records who may install, not who may use an installation: everything still runs
/// without one, with <see cref="EvaluationCustomers"/> active customers.
/// </summary>
public class LicenseService(
    AppDbContext db,
    LicenseVerifier verifier,
    AuditLog audit,
    IOptions<PortalOptions> options,
    TimeProvider clock,
    IStringLocalizer<SharedResource> L,
    BrandingCache branding,
    RestrictedMode restricted)
{
    /// <summary><see cref="Setting"/> under which the pasted key is stored.</summary>
    public const string SettingKey = "License:Key";

    /// <summary>Active customers allowed without a valid license.</summary>
    public const int EvaluationCustomers = 3;

    /// <summary>How long before the end date the operator is warned that the license ends.</summary>
    public static readonly TimeSpan WarnBefore = ExpiryRule.WarnBefore;

    /// <summary>The installed license and whether it is valid for this server.</summary>
    public async Task<LicenseState> GetAsync(CancellationToken ct = default)
    {
        // The clock is read once so the expiry check and the state's own time agree.
        var now = clock.GetUtcNow();
        var stored = await db.Settings.AsNoTracking()
            .Where(s => s.Key == SettingKey).Select(s => s.Value).SingleOrDefaultAsync(ct);
        // Active customers are counted on every path, so even an unlicensed or invalid state
        // reports how many are in use.
        var active = await db.Customers.CountAsync(c => c.Status == CustomerStatus.Active, ct);

        // A missing or empty setting is treated as no license at all, not as an invalid one.
        if (string.IsNullOrEmpty(stored))
            return new LicenseState(LicenseStatus.Unlicensed, null, null, EvaluationCustomers, active, now);

        // A key that fails verification still has its decoded contents shown, so the operator can
        // see what was pasted.
        var data = verifier.Verify(stored, out var error);
        if (data is null)
            return new LicenseState(LicenseStatus.Invalid, LicenseKey.Decode(stored),
                L["The license key that was entered is not valid for this copy of the portal."],
                EvaluationCustomers, active, now);

        // Verification passed; the address and end date still decide whether the license is in
        // force.
        var (status, problem) = Evaluate(data, options.Value.PublicBaseUrl, now);
        string? message = problem is null ? null : Describe(problem.Value, data);
        // Any state other than Valid falls back to the evaluation limit; a valid license reports
        // no limit here.
        var limit = status == LicenseStatus.Valid ? null : (int?)EvaluationCustomers;
        return new LicenseState(status, data, message, limit, active, now);
    }

    /// <summary>
    /// The license terms that do not depend on the key. A hostname license also needs this
    /// installation's public address to be the one that was licensed.
    /// </summary>
    public static (LicenseStatus Status, LicenseProblem? Problem) Evaluate(
        LicenseData license, string publicBaseUrl, DateTimeOffset now)
    {
        // Only a license bound to a domain needs the public address; a license without one skips
        // this check.
        if (!string.IsNullOrEmpty(license.Domain))
        {
            var host = PublicHost(publicBaseUrl);
            if (host is null)
                return (LicenseStatus.Invalid, LicenseProblem.NoPublicAddress);
            // Hosts compare without regard to case, so Portal.Example.com matches
            // portal.example.com.
            if (!string.Equals(host, license.Domain, StringComparison.OrdinalIgnoreCase))
                return (LicenseStatus.Invalid, LicenseProblem.WrongAddress);
        }
        // The end moment itself already counts as expired.
        if (license.ExpiresAt is { } expires && now >= expires)
            return (LicenseStatus.Expired, LicenseProblem.Expired);
        return (LicenseStatus.Valid, null);
    }

    /// <summary>
    /// A relative or malformed address yields null, which Evaluate reports as no public address.
    /// </summary>
    private static string? PublicHost(string publicBaseUrl) =>
        Uri.TryCreate(publicBaseUrl, UriKind.Absolute, out var uri) ? uri.Host : null;

    private string Describe(LicenseProblem problem, LicenseData license) => problem switch
    {
        LicenseProblem.NoPublicAddress => L["This license is for {0}, but the portal's public address (Portal:PublicBaseUrl) is not set.", license.Domain ?? ""],
        LicenseProblem.WrongAddress => L["This license is for {0}, but this portal's address is {1}.", license.Domain ?? "", PublicHost(options.Value.PublicBaseUrl) ?? ""],
        _ => L["This license expired on {0}.", license.Expires?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? ""],
    };

    /// <summary>True when an installed, valid license carries the named module.</summary>
    public async Task<bool> HasModuleAsync(string code, CancellationToken ct = default)
    {
        var state = await GetAsync(ct);
        // A module only counts under a valid license, even when an expired or wrong-address key
        // lists it.
        return state.Status == LicenseStatus.Valid && state.License?.HasModule(code) == true;
    }

    /// <summary>The display name for a module code, for menu entries and notices.</summary>
    public string ModuleName(string code) => code switch
    {
        "recognition-packs" => L["Recognition knowledge packs"],
        _ => code,
    };

    /// <summary>
    /// Restricted mode is checked before every new client; then whether the customer limit
    /// has been reached.
    /// </summary>
    public async Task<string?> CheckAddCustomerAsync(CancellationToken ct = default)
    {
        // A restriction message wins over the limit message, and the license is not read in that
        // case.
        var restriction = await restricted.CheckAsync(RestrictedAction.NewClient, ct);
        if (restriction != null) return restriction;

        var state = await GetAsync(ct);
        return state.AtLimit ? LimitMessage(state) : null;
    }

    /// <summary>
    /// Inviting a user is always allowed for a customer that already has users: the limit is on
    /// how many customers may be served, not on how many may sign in to one of them.
    /// </summary>
    public async Task<string?> CheckInviteAsync(Guid customerId, CancellationToken ct = default)
    {
        var restriction = await restricted.CheckAsync(RestrictedAction.Invitation, ct);
        if (restriction != null) return restriction;

        var state = await GetAsync(ct);
        // Over the limit, only customers with at least one active user may invite; below it,
        // everyone may.
        var inviting = !state.OverLimit || await db.CompanyUsers(customerId).AnyAsync(u => u.IsActive, ct);
        return inviting ? null : LimitMessage(state) + " " + L["Customers that already have users can still invite colleagues."];
    }

    /// <summary>Explains why the customer limit applies.</summary>
    public string LimitMessage(LicenseState state) =>
        state.Status == LicenseStatus.Unlicensed
            ? L["Without a license the portal allows {0} active customers. Enter a license key under Settings > License to add more.", EvaluationCustomers]
            : $"{state.Problem} {L["Until a valid license key is entered under Settings > License, the portal allows {0} active customers.", EvaluationCustomers]}";

    /// <summary>Checks a typed-in key without saving it.</summary>
    public LicenseData? Check(string key, out string? error)
    {
        // The verifier's own error is kept unless it cannot check keys at all.
        var data = verifier.Verify(key, out error);
        if (data is null)
        {
            // A portal that cannot check keys must not accept any; say so plainly, whatever the reader said.
            if (!verifier.HasPublicKey)
                error = L["This copy of the portal can't check license keys. Ask your supplier for an installer with licensing."];
            return null;
        }
        var (status, problem) = Evaluate(data, options.Value.PublicBaseUrl, clock.GetUtcNow());
        // A key that verifies but is expired or for another address is refused with the same text
        // shown after installing it.
        if (status != LicenseStatus.Valid)
        {
            // Evaluate always returns a problem when the status is not Valid.
            error = Describe(problem!.Value, data);
            return null;
        }
        return data;
    }

    /// <summary>Stores a key and returns the license it carries, or null when it is not a valid one.</summary>
    public async Task<LicenseData?> SaveAsync(string key, Guid userId, CancellationToken ct = default)
    {
        // Only a key that would be Valid right now is stored; otherwise nothing is written.
        if (Check(key, out _) is not { } license)
            return null;

        var setting = await db.Settings.SingleOrDefaultAsync(s => s.Key == SettingKey, ct);
        var previous = setting?.Value;
        // The id of the key being replaced goes into the audit entry; an undecodable old key gives
        // null.
        var changedId = string.IsNullOrEmpty(previous) ? null : LicenseKey.Decode(previous)?.LicenseId;

        if (setting is null)
        {
            setting = new Setting { Key = SettingKey };
            db.Settings.Add(setting);
        }
        // The cleaned key is stored, not the raw text as typed.
        setting.Value = LicenseKey.Clean(key);
        setting.UpdatedAt = clock.GetUtcNow();
        setting.UpdatedByUserId = userId;

        audit.Add("license.changed", entityType: "License", entityId: license.LicenseId.ToString(),
            data: new
            {
                license.LicensedTo,
                Limit = license.MaxCustomers?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "unlimited",
                Expires = license.Expires?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "lifetime",
                license.Domain,
                Modules = license.Modules,
                Replaces = changedId,
            });

        // The audit entry added above is saved in the same call as the setting.
        await db.SaveChangesAsync(ct);
        // The limit and module notices carry the license.
        branding.Invalidate();
        return license;
    }
}
