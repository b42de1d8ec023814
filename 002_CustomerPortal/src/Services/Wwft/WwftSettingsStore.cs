/*
 * Reads and writes the Wwft settings as separate key/value rows in the Settings table, all under
 * keys that start with "Wwft:". GetAsync loads every such row in one query. It turns the raw
 * strings into a typed WwftSettings, falling back to defaults for missing, unparsable or
 * out-of-range values, and unprotects the two stored secrets. SaveAsync writes the typed object
 * back field by field through SetAsync, which only touches rows whose value differs, and returns
 * the display names of what changed. SetAsync only stages changes on the shared AppDbContext, so
 * the caller must save the context for them to persist.
 */
using CustomerPortal.Data;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;

namespace CustomerPortal.Services.Wwft;

/// <summary>The Wwft settings stored as keyed settings, with the client secrets kept protected.</summary>
public class WwftSettingsStore
{
    private readonly AppDbContext _db;
    /// <summary>
    /// Source of the protector that encrypts the OIDC client secret and the merchant token; see
    /// Protector.
    /// </summary>
    private readonly IDataProtectionProvider _protection;
    /// <summary>
    /// Consulted only by SimulatedAllowed, where the development environment always permits the
    /// simulated provider.
    /// </summary>
    private readonly IHostEnvironment _environment;

    /// <summary>
    /// Supplies the UpdatedAt stamp that SetAsync writes on every changed row.
    /// </summary>
    private readonly TimeProvider _clock;

    /// <summary>The list addresses used while none is saved: the same keys in the configuration, else the official ones.</summary>
    private readonly IConfiguration? _configuration;

    public WwftSettingsStore(AppDbContext db, IDataProtectionProvider protection, IHostEnvironment environment, TimeProvider clock,
        IConfiguration? configuration = null)
    {
        _db = db;
        _protection = protection;
        _environment = environment;
        _clock = clock;
        // May be null, in which case the list address fallbacks in GetAsync skip configuration and
        // use the built-in addresses.
        _configuration = configuration;
    }

    /// <summary>
    /// GetAsync loads only keys with this prefix, so every key it reads, the merchant token key
    /// included, must start with it.
    /// </summary>
    private const string Prefix = "Wwft:";

    /// <summary>The review intervals in months per risk class.</summary>
    public const string LowMonthsKey = "Wwft:ReviewMonths:Low";

    public const string StandardMonthsKey = "Wwft:ReviewMonths:Standard";

    public const string HighMonthsKey = "Wwft:ReviewMonths:High";

    public const string ClientCheckWeeksKey = "Wwft:ClientCheckWeeks";

    /// <summary>Which regulation applies.</summary>
    public const string RegimeKey = "Wwft:Regime";

    public const string HighRiskKey = "Wwft:HighRiskCountries";

    public const string SanctionsUrlKey = "Wwft:SanctionsUrl";

    public const string InviteKey = "Wwft:InviteCustomerWhenDue";

    /// <summary>Which identity provider is in use: cmcom, oidc, simulated or none.</summary>
    public const string ProviderKey = "Wwft:IdentityProvider";

    /// <summary>
    /// GetAsync reads this as true only when the stored value is exactly "true"; any other value or
    /// none means false.
    /// </summary>
    public const string AllowSimulatedKey = "Wwft:AllowSimulated";

    /// <summary>
    /// GetAsync parses this as a tick count with zero offset; an absent or unparsable value gives
    /// null.
    /// </summary>
    public const string SanctionsUpdatedKey = "Wwft:SanctionsUpdatedAt";

    public const string SanctionsCountKey = "Wwft:SanctionsEntryCount";

    public const string SanctionsErrorKey = "Wwft:SanctionsError";

    public const string TerrorismUrlKey = "Wwft:TerrorismListUrl";

    public const string TerrorismOnKey = "Wwft:TerrorismListOn";

    public const string TerrorismUpdatedKey = "Wwft:TerrorismListUpdatedAt";

    public const string TerrorismCountKey = "Wwft:TerrorismListEntryCount";

    public const string TerrorismErrorKey = "Wwft:TerrorismListError";

    public const string TerrorismWarningKey = "Wwft:TerrorismListWarning";

    public const string TerrorismPageUrlKey = "Wwft:TerrorismListPageUrl";

    public const string TerrorismFoundUrlKey = "Wwft:TerrorismListFoundUrl";

    public const string TerrorismFoundReasonKey = "Wwft:TerrorismListFoundReason";

    public const string TerrorismUploadedKey = "Wwft:TerrorismListUploaded";

    public const string StaleMailedPrefix = "Wwft:SanctionsStaleMailed:";

    /// <summary>The portal's own address.</summary>
    public const string BaseUrlKey = "Wwft:BaseUrl";

    /// <summary>When the daily Wwft work last ran.</summary>
    public const string DailyRunKey = "Wwft:DailyRunOn";

    public const string DigestSentPrefix = "Wwft:DigestSentOn:";

    private const string OidcPrefix = "Wwft:Oidc:";

    public const string ClientSecretKey = OidcPrefix + "ClientSecret";

    /// <summary>The CM.com merchant token, kept protected like the client secret.</summary>
    public const string CmMerchantTokenKey = "Wwft:CmIdin:MerchantToken";

    public const string CmTestModeKey = "Wwft:CmIdin:TestMode";

    /// <summary>
    /// The code "nl-terror" maps to the terrorism list keys, including its warning key; every other
    /// code maps to the sanctions keys with a null warning key.
    /// </summary>
    public static (string At, string Count, string Error, string? Warnings) StateKeys(string code) =>
        code == "nl-terror"
            ? (TerrorismUpdatedKey, TerrorismCountKey, TerrorismErrorKey, TerrorismWarningKey)
            : (SanctionsUpdatedKey, SanctionsCountKey, SanctionsErrorKey, null);

    /// <summary>
    /// The purpose string scopes the protector, and values protected under one purpose cannot be
    /// unprotected under another, so changing it makes GetAsync return both stored secrets as null.
    /// </summary>
    private IDataProtector Protector => _protection.CreateProtector("CustomerPortal.WwftSettings.v1");

    public async Task<WwftSettings> GetAsync(CancellationToken ct = default)
    {
        // Untracked because nothing loaded here is modified; G then returns null for any key
        // without a row.
        var values = await _db.Settings.AsNoTracking()
            .Where(s => s.Key.StartsWith(Prefix))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);
        string? G(string key) => values.GetValueOrDefault(key);

        // Review months accept 1 to 60, so a stored "72" for high risk becomes 12 and a stored "0"
        // for low risk becomes 60. Boolean flags that default to on stay true unless the value is
        // exactly "false". A provider value outside the three known ones reads as "none". List
        // addresses fall back from the stored value to the same key in configuration, then to the
        // built-in address.
        var result = new WwftSettings
        {
            LowRiskMonths = Months(G(LowMonthsKey), 60),
            StandardRiskMonths = Months(G(StandardMonthsKey), 36),
            HighRiskMonths = Months(G(HighMonthsKey), 12),
            ClientCheckWeeks = int.TryParse(G(ClientCheckWeeksKey), out var cw) && cw is >= 1 and <= 26 ? cw : 8,
            RegimeMode = ComplianceRegimes.NormalizeMode(G(RegimeKey)),
            HighRiskCountries = WwftSettings.Parse(G(HighRiskKey) ?? WwftSettings.DefaultHighRiskCountries),
            SanctionsUrl = G(SanctionsUrlKey) ?? _configuration?[SanctionsUrlKey] ?? "https://webgate.ec.europa.eu/fsd/fsf/public/files/csvFullSanctionsList_1_1/content?token=dG9rZW4tMjAxNw",
            InviteCustomerWhenDue = G(InviteKey) != "false",
            IdentityProvider =
                G(ProviderKey) is "cmcom" or "oidc" or "simulated" ? G(ProviderKey)! : "none",
            AllowSimulated = G(AllowSimulatedKey) == "true",
            SanctionsUpdatedAt = long.TryParse(G(SanctionsUpdatedKey), out var su)
                ? new DateTimeOffset(su, TimeSpan.Zero)
                : null,
            SanctionsEntryCount = int.TryParse(G(SanctionsCountKey), out var sc) ? sc : 0,
            SanctionsError = G(SanctionsErrorKey),
            TerrorismListUrl = G(TerrorismUrlKey) ?? _configuration?[TerrorismUrlKey] ?? "https://www.rijksoverheid.nl/site/binaries/site-content/collections/documents/2015/08/27/nationale-terrorismelijst/ned-terrorismelijst.ods",
            TerrorismListOn = G(TerrorismOnKey) != "false",
            TerrorismUpdatedAt = long.TryParse(G(TerrorismUpdatedKey), out var tu)
                ? new DateTimeOffset(tu, TimeSpan.Zero)
                : null,
            TerrorismEntryCount = int.TryParse(G(TerrorismCountKey), out var tc) ? tc : 0,
            TerrorismError = G(TerrorismErrorKey),
            TerrorismWarning = G(TerrorismWarningKey),
            TerrorismPageUrl = G(TerrorismPageUrlKey) ?? _configuration?[TerrorismPageUrlKey] ?? "https://www.rijksoverheid.nl/nationaleterrorismelijst",
            TerrorismFoundUrl = G(TerrorismFoundUrlKey),
            TerrorismFoundReason = G(TerrorismFoundReasonKey),
            TerrorismUploaded = G(TerrorismUploadedKey),
            Oidc = new OidcSettings
            {
                Authority = G(OidcPrefix + "Authority"),
                ClientId = G(OidcPrefix + "ClientId"),
                Scopes = G(OidcPrefix + "Scopes") ?? "openid profile",
                ExtraParameters = G(OidcPrefix + "ExtraParameters"),
                NameClaim = G(OidcPrefix + "NameClaim") ?? "name",
                BirthDateClaim = G(OidcPrefix + "BirthDateClaim") ?? "birthdate",
                TransactionClaim = G(OidcPrefix + "TransactionClaim") ?? "sub",
            },
            CmIdin = new CmIdinSettings
            {
                TestMode = G(CmTestModeKey) != "false",
            },
        };

        // A stored secret that cannot be unprotected, for example after the key ring changed,
        // reads as null instead of failing the whole load.
        if (G(ClientSecretKey) is { Length: > 0 } protectedSecret)
        {
            try { result.Oidc.ClientSecret = Protector.Unprotect(protectedSecret); }
            catch (System.Security.Cryptography.CryptographicException) { result.Oidc.ClientSecret = null; }
        }
        if (G(CmMerchantTokenKey) is { Length: > 0 } protectedMerchant)
        {
            try { result.CmIdin.MerchantToken = Protector.Unprotect(protectedMerchant); }
            catch (System.Security.Cryptography.CryptographicException) { result.CmIdin.MerchantToken = null; }
        }

        return result;
    }

    /// <summary>
    /// Shared by all three review intervals; a fallback is used whenever parsing fails or the
    /// result falls outside 1 to 60.
    /// </summary>
    private static int Months(string? value, int fallback) =>
        int.TryParse(value, out var months) && months is >= 1 and <= 60 ? months : fallback;

    /// <summary>The simulated provider is always offered in the development environment and otherwise only when enabled.</summary>
    public bool SimulatedAllowed(WwftSettings s) => _environment.IsDevelopment() || s.AllowSimulated;

    /// <summary>The identity provider that signing in actually uses, or null when none is configured.</summary>
    public string? ActiveProvider(WwftSettings s) => s.IdentityProvider switch
    {
        "cmcom" when s.CmIdin.IsComplete => "cmcom",
        "oidc" when s.Oidc.IsComplete => "oidc",
        "simulated" when SimulatedAllowed(s) => "simulated",
        _ => null,
    };

    /// <summary>One keyed settings value; true when it changed.</summary>
    public async Task<bool> SetAsync(string key, string? value, Guid? userId = null, bool isProtected = false, CancellationToken ct = default)
    {
        // A row whose value is null still exists and is compared like any other, so writing null
        // to it again returns false.
        var row = await _db.Settings.SingleOrDefaultAsync(s => s.Key == key, ct);
        if (row is null)
        {
            // Nothing is inserted for a null value on a missing key, so clearing an unset setting
            // reports no change.
            if (value is null)
                return false;
            row = new Setting { Key = key };
            _db.Settings.Add(row);
        }
        else if (row.Value == value)
        {
            // Equal values leave UpdatedAt and UpdatedByUserId untouched, which keeps the returned
            // flag meaningful for the change list.
            return false;
        }

        // Setting null keeps the row rather than deleting it; IsProtected is overwritten on every
        // change, so callers writing a secret must pass true each time.
        row.Value = value;
        row.IsProtected = isProtected;
        row.UpdatedAt = _clock.GetUtcNow();
        row.UpdatedByUserId = userId;
        return true;
    }

    public async Task<List<string>> SaveAsync(
        WwftSettings s, string? newClientSecret = null, bool clearSecret = false, Guid userId = default, CancellationToken ct = default,
        string? newMerchantToken = null, bool clearMerchantToken = false)
    {
        var changed = new List<string>();
        // Trims the value and stores blanks as null, then records the display name only when
        // SetAsync reports a change; all calls pass isProtected as false.
        async Task Setting(string name, string key, string? value)
        {
            if (await SetAsync(key, string.IsNullOrWhiteSpace(value) ? null : value.Trim(), userId, ct: ct))
                changed.Add(name);
        }

        // Values are clamped to the same ranges GetAsync accepts, so a LowRiskMonths of 0 is saved
        // as "1"; the invariant culture keeps the digits parseable by GetAsync.
        await Setting("Review interval low risk", LowMonthsKey, Math.Clamp(s.LowRiskMonths, 1, 60).ToString(System.Globalization.CultureInfo.InvariantCulture));
        await Setting("Review interval standard risk", StandardMonthsKey, Math.Clamp(s.StandardRiskMonths, 1, 60).ToString(System.Globalization.CultureInfo.InvariantCulture));
        await Setting("Review interval high risk", HighMonthsKey, Math.Clamp(s.HighRiskMonths, 1, 60).ToString(System.Globalization.CultureInfo.InvariantCulture));
        await Setting("Ask the client to check their details (weeks before)", ClientCheckWeeksKey, Math.Clamp(s.ClientCheckWeeks, 1, 26).ToString(System.Globalization.CultureInfo.InvariantCulture));
        await Setting("Regulation", RegimeKey, ComplianceRegimes.NormalizeMode(s.RegimeMode));
        await Setting("High-risk countries", HighRiskKey, string.Join(",", s.HighRiskCountries));
        // A blank address is stored as null, so GetAsync falls back to configuration or the
        // built-in address for it.
        await Setting("Sanctions list address", SanctionsUrlKey, s.SanctionsUrl);
        await Setting("National terrorism list address", TerrorismUrlKey, s.TerrorismListUrl);
        await Setting("Use the national terrorism list", TerrorismOnKey, s.TerrorismListOn ? "true" : "false");
        await Setting("National terrorism list page", TerrorismPageUrlKey, s.TerrorismPageUrl);
        await Setting("Invite the customer when a review is due", InviteKey, s.InviteCustomerWhenDue ? "true" : "false");
        await Setting("Identity provider", ProviderKey, s.IdentityProvider);
        await Setting("Allow the simulated provider", AllowSimulatedKey, s.AllowSimulated ? "true" : "false");
        await Setting("Authority", OidcPrefix + "Authority", s.Oidc.Authority);
        await Setting("Client ID", OidcPrefix + "ClientId", s.Oidc.ClientId);
        await Setting("Scopes", OidcPrefix + "Scopes", s.Oidc.Scopes);
        await Setting("Extra parameters", OidcPrefix + "ExtraParameters", s.Oidc.ExtraParameters);
        await Setting("Name claim", OidcPrefix + "NameClaim", s.Oidc.NameClaim);
        await Setting("Date of birth claim", OidcPrefix + "BirthDateClaim", s.Oidc.BirthDateClaim);
        await Setting("Transaction claim", OidcPrefix + "TransactionClaim", s.Oidc.TransactionClaim);

        // Clearing wins over a new secret given in the same call; a blank new secret leaves the
        // stored one as it is.
        if (clearSecret)
        {
            if (await SetAsync(ClientSecretKey, null, userId, isProtected: true, ct: ct))
                changed.Add("Client secret");
        }
        else if (!string.IsNullOrWhiteSpace(newClientSecret))
        {
            // The secret is reported as changed whenever a non-blank new value is given, since
            // SetAsync's result is not checked here.
            await SetAsync(ClientSecretKey, Protector.Protect(newClientSecret.Trim()), userId, isProtected: true, ct: ct);
            changed.Add("Client secret");
        }

        // Test mode on is stored as null and only off is stored as "false", which matches GetAsync
        // treating anything but "false" as on.
        await Setting("CM.com test environment", CmTestModeKey, s.CmIdin.TestMode ? null : "false");
        if (clearMerchantToken)
        {
            if (await SetAsync(CmMerchantTokenKey, null, userId, isProtected: true, ct: ct))
                changed.Add("CM.com merchant token");
        }
        else if (!string.IsNullOrWhiteSpace(newMerchantToken))
        {
            // Like the client secret, the token is trimmed before protecting and listed as changed
            // without checking SetAsync's result.
            await SetAsync(CmMerchantTokenKey, Protector.Protect(newMerchantToken.Trim()), userId, isProtected: true, ct: ct);
            changed.Add("CM.com merchant token");
        }

        return changed;
    }

    /// <summary>
    /// Returns null both when the row is missing and when its value is null; more than one row with
    /// the key makes SingleOrDefaultAsync throw.
    /// </summary>
    public Task<string?> GetValueAsync(string key, CancellationToken ct = default) =>
        _db.Settings.AsNoTracking().Where(s => s.Key == key).Select(s => s.Value).SingleOrDefaultAsync(ct);
}
