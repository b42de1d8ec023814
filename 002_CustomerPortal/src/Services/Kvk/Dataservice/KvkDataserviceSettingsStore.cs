/*
 * Reads and writes the KvK Dataservice setup as key/value rows in AppDbContext.Settings, all under
 * one key prefix. GetAsync turns those rows into a KvkDataserviceSettings object, and LoadAsync
 * turns a slot back into an X509Certificate2: a Windows-store certificate is looked up by
 * thumbprint, and an uploaded PFX is decrypted. Every write goes through SetAsync, which adds or
 * updates a tracked row and reports whether the value changed. No method here calls SaveChanges,
 * so writes stay pending in the context until it is saved. GetAsync and LoadAsync query the
 * database without tracking, so they do not see pending writes.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CustomerPortal.Data;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CustomerPortal.Services.Kvk.Dataservice;

/// <summary>
/// Stores the KvK Dataservice setup: per environment (test / production) a certificate — either
/// one of the Windows certificate store or an uploaded PFX — plus the price and the request for
/// the connection package.
/// </summary>
public class KvkDataserviceSettingsStore
{
    private readonly AppDbContext _db;
    private readonly IDataProtectionProvider _protection;
    private readonly IServerCertificateStore _windowsStore;
    /// <summary>
    /// Supplies the UpdatedAt stamps and the Checked time, so both follow one injectable clock.
    /// </summary>
    private readonly TimeProvider _clock;
    private readonly ILogger<KvkDataserviceSettingsStore> _logger;

    public KvkDataserviceSettingsStore(
        AppDbContext db, IDataProtectionProvider protection, IServerCertificateStore windowsStore,
        TimeProvider clock, ILogger<KvkDataserviceSettingsStore> logger)
    {
        _db = db;
        _protection = protection;
        _windowsStore = windowsStore;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Data Protection only unprotects with the same purpose string, so changing it leaves stored
    /// PFX files and passwords unreadable, and LoadAsync then returns null.
    /// </summary>
    private IDataProtector Protector => _protection.CreateProtector("CustomerPortal.KvkDataservice.Certificate.v1");

    /// <summary>
    /// Every key starts with this prefix, and GetAsync's StartsWith filter relies on that.
    /// </summary>
    public const string Prefix = "KvkDataservice:";
    public const string EnvironmentKey = Prefix + "Environment";
    public const string PriceKey = Prefix + "Price";
    public const string PackageKey = Prefix + "PackageRequested";

    /// <summary>
    /// Key segment per environment; for example, CertKey(Production, "Pfx") gives
    /// "KvkDataservice:Cert:Production:Pfx".
    /// </summary>
    private static string Env(KvkDataserviceEnvironment e) =>
        e == KvkDataserviceEnvironment.Production ? "Production" : "Test";

    private static string CertKey(KvkDataserviceEnvironment e, string part) => $"{Prefix}Cert:{Env(e)}:{part}";
    /// <summary>
    /// For example, "KvkDataservice:KeySent:Test"; CheckedKey gives "KvkDataservice:Checked:Test".
    /// </summary>
    private static string KeySentKey(KvkDataserviceEnvironment e) => Prefix + "KeySent:" + Env(e);
    private static string CheckedKey(KvkDataserviceEnvironment e) => Prefix + "Checked:" + Env(e);

    /// <summary>Settings key for the KVK's own certificates per environment (a
    /// <see cref="KvkCertificateSet"/> as PEM).</summary>
    public static string KvkCertificatesKey(KvkDataserviceEnvironment e) => Prefix + "KvkCertificates:" + Env(e);

    public async Task<KvkDataserviceSettings> GetAsync(CancellationToken ct = default)
    {
        // KvkCertificates rows hold PEM sets, which KvkCertificatesAsync reads separately, so they
        // are left out here.
        var stored = await _db.Settings.AsNoTracking()
            .Where(s => s.Key.StartsWith(Prefix) && !s.Key.StartsWith(Prefix + "KvkCertificates:"))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

        // A missing value or any text other than "Production" gives Test; SaveAsync writes
        // environment.ToString(), which matches this name. Only the exact text "true" counts for
        // the flags.
        var settings = new KvkDataserviceSettings
        {
            Environment = stored.GetValueOrDefault(EnvironmentKey) == nameof(KvkDataserviceEnvironment.Production)
                ? KvkDataserviceEnvironment.Production
                : KvkDataserviceEnvironment.Test,
            PackageRequested = stored.GetValueOrDefault(PackageKey) == "true",
            TestKeySent = stored.GetValueOrDefault(KeySentKey(KvkDataserviceEnvironment.Test)) == "true",
            ProductionKeySent = stored.GetValueOrDefault(KeySentKey(KvkDataserviceEnvironment.Production)) == "true",
            TestCheckedAt = Time(stored.GetValueOrDefault(CheckedKey(KvkDataserviceEnvironment.Test))),
            ProductionCheckedAt = Time(stored.GetValueOrDefault(CheckedKey(KvkDataserviceEnvironment.Production)))
        };
        // A stored price is used only if it parses in invariant culture and lies within 0–1000;
        // for example, "3.50" gives 3.50, while "1500" or "abc" leave the class default of 2.95.
        if (decimal.TryParse(stored.GetValueOrDefault(PriceKey), NumberStyles.Number,
                CultureInfo.InvariantCulture, out var price) && price is >= 0 and <= 1000)
        {
            settings.PricePerRequest = price;
        }

        foreach (var environment in new[] { KvkDataserviceEnvironment.Test, KvkDataserviceEnvironment.Production })
        {
            var slot = settings.Slot(environment);
            // A missing or unrecognised source reads as None.
            slot.Source = Enum.TryParse<KvkCertificateSource>(stored.GetValueOrDefault(CertKey(environment, nameof(KvkCertificateSlot.Source))), out var source)
                ? source
                : KvkCertificateSource.None;
            slot.Thumbprint = stored.GetValueOrDefault(CertKey(environment, nameof(KvkCertificateSlot.Thumbprint)));
            slot.Subject = stored.GetValueOrDefault(CertKey(environment, nameof(KvkCertificateSlot.Subject)));
            slot.NotAfter = Time(stored.GetValueOrDefault(CertKey(environment, nameof(KvkCertificateSlot.NotAfter))));
            // NumberStyles.None accepts bare digits only, so a sign, whitespace or an empty value
            // gives 0.
            slot.KeySize = int.TryParse(stored.GetValueOrDefault(CertKey(environment, nameof(KvkCertificateSlot.KeySize))),
                NumberStyles.None, CultureInfo.InvariantCulture, out var keySize) ? keySize : 0;
        }
        return settings;
    }

    /// <summary>The certificate for an exchange (used for its mTLS).</summary>
    public async Task<X509Certificate2?> LoadAsync(KvkDataserviceEnvironment environment, CancellationToken ct = default)
    {
        var slot = (await GetAsync(ct)).Slot(environment);
        if (!slot.IsSet) return null;
        if (slot.Source == KvkCertificateSource.WindowsStore)
        {
            // A Windows-store slot stores only the thumbprint, so the certificate comes from the
            // server store on each load.
            return _windowsStore.Find(slot.Thumbprint!);
        }

        // Rows written by UseUploadedCertificateAsync: the encrypted PFX and, optionally, its
        // encrypted password.
        var stored = await _db.Settings.AsNoTracking()
            .Where(s => s.Key == CertKey(environment, "Pfx")
                     || s.Key == CertKey(environment, "Password"))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

        var protectedPfx = stored.GetValueOrDefault(CertKey(environment, "Pfx"));
        if (string.IsNullOrEmpty(protectedPfx)) return null;
        byte[]? importKeySet = null;
        try
        {
            // The PFX was stored as Base64 of the protected bytes, so bad Base64 raises
            // FormatException and a failed unprotect raises CryptographicException; the catch
            // below handles both.
            importKeySet = Protector.Unprotect(Convert.FromBase64String(protectedPfx));
            var password = stored.GetValueOrDefault(CertKey(environment, "Password"));
            // An empty stored password means the PFX is loaded without a password.
            var pfxPassword = string.IsNullOrEmpty(password) ? null : Protector.Unprotect(password);
            return KvkCertificateCheck.LoadPfx(importKeySet, pfxPassword);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            _logger.LogWarning("The KVK Dataservice certificate ({Environment}) could not be read: {Message}",
                environment, ex.Message);
            // Unreadable material is logged and treated the same as no certificate.
            return null;
        }
        finally
        {
            // The decrypted PFX bytes are wiped whether loading succeeded or threw.
            if (importKeySet is not null) CryptographicOperations.ZeroMemory(importKeySet);
        }
    }

    /// <summary>Uses a certificate from the Windows certificate store.</summary>
    public async Task UseWindowsCertificateAsync(
        KvkDataserviceEnvironment environment, X509Certificate2 certificate, Guid userId, CancellationToken ct = default)
    {
        // Clearing first removes an earlier upload's PFX and password and the Checked time, so
        // only the new source remains.
        await ClearAsync(environment, userId, ct);
        await SetSlotAsync(environment, KvkCertificateSource.WindowsStore, certificate, userId, ct);
    }

    /// <summary>Sets an upload certificate (encrypted, with its thumbprint metadata).</summary>
    public async Task UseUploadedCertificateAsync(
        KvkDataserviceEnvironment environment, byte[] pfx, string? password,
        X509Certificate2 certificate, Guid userId, CancellationToken ct = default)
    {
        await ClearAsync(environment, userId, ct);
        // isProtected marks the row as holding encrypted data.
        await SetAsync(CertKey(environment, "Pfx"), Convert.ToBase64String(Protector.Protect(pfx)), userId, true, ct);
        // An empty password is stored as null rather than as an encrypted empty string.
        await SetAsync(CertKey(environment, "Password"),
            string.IsNullOrEmpty(password) ? null : Protector.Protect(password), userId, true, ct);
        await SetSlotAsync(environment, KvkCertificateSource.Upload, certificate, userId, ct);
    }

    /// <summary>Clears the certificate of an exchange (source none, thumbprint and PFX removed).</summary>
    public async Task ClearAsync(KvkDataserviceEnvironment environment, Guid userId, CancellationToken ct = default)
    {
        foreach (var part in new[] { nameof(KvkCertificateSlot.Source), nameof(KvkCertificateSlot.Thumbprint),
                     nameof(KvkCertificateSlot.Subject), nameof(KvkCertificateSlot.NotAfter), nameof(KvkCertificateSlot.KeySize),
                     "Pfx", "Password" })
        {
            // A missing row is not created for a null value, and an existing row keeps its key
            // with a null Value.
            await SetAsync(CertKey(environment, part), null, userId, part is "Pfx"
                or "Password", ct);
        }
        // With the Checked time removed, the new certificate shows as not yet checked.
        await SetAsync(CheckedKey(environment), null, userId, false, ct);
    }

    /// <summary>Stores the general settings; returns which ones changed.</summary>
    public async Task<List<string>> SaveAsync(
        KvkDataserviceEnvironment environment, decimal price, bool packageRequested,
        bool testKeySent, bool productionKeySent, Guid userId, CancellationToken ct = default)
    {
        // Collects readable names of the settings whose stored text actually changed.
        var changed = new List<string>();
        void Note(bool did, string name) { if (did) changed.Add(name); }

        Note(await SetAsync(EnvironmentKey, environment.ToString(), userId, false, ct), "Environment");
        // Stored as invariant text with two decimals; for example, 3.5m becomes "3.50". Saving the
        // same price again compares equal and is not reported. The 0–1000 range is applied only
        // when GetAsync reads the value.
        Note(await SetAsync(PriceKey, price.ToString("0.00", CultureInfo.InvariantCulture), userId, false, ct), "Price per request");
        // False is stored as null, so a false flag and a missing flag read the same in GetAsync.
        Note(await SetAsync(PackageKey, packageRequested ? "true" : null, userId, false, ct), "Connection package requested");
        Note(await SetAsync(KeySentKey(KvkDataserviceEnvironment.Test), testKeySent ? "true" : null, userId, false, ct), "Test public key sent");
        Note(await SetAsync(KeySentKey(KvkDataserviceEnvironment.Production), productionKeySent ? "true" : null, userId, false, ct), "Production public key sent");
        return changed;
    }

    /// <summary>The KvK's own certificate(s) for an exchange — NOT the customer certificate.</summary>
    public async Task<KvkCertificateSet> KvkCertificatesAsync(KvkDataserviceEnvironment environment, CancellationToken ct = default)
    {
        var key = KvkCertificatesKey(environment);
        // Tracked rows are checked first so that certificates set earlier in the same unit of work
        // are found before they are saved.
        var pem = _db.Settings.Local.SingleOrDefault(s => s.Key == key)?.Value
            ?? await _db.Settings.AsNoTracking().Where(s => s.Key == key).Select(s => s.Value).SingleOrDefaultAsync(ct);
        return KvkCertificateSet.FromPem(pem);
    }

    /// <summary>Stores (or clears, when empty) the KvK's own certificate(s) as PEM.</summary>
    public Task SetKvkCertificatesAsync(
        KvkDataserviceEnvironment environment, IReadOnlyList<X509Certificate2>? certificates, Guid userId,
        CancellationToken ct = default) =>
        SetAsync(KvkCertificatesKey(environment), certificates is { Count: > 0 } ? new KvkCertificateSet(certificates).ToPem() : null,
            userId, false, ct);

    /// <summary>Records when the certificate for this exchange was checked.</summary>
    public Task MarkCheckedAsync(KvkDataserviceEnvironment environment, Guid? userId, CancellationToken ct = default) =>
        SetAsync(CheckedKey(environment), _clock.GetUtcNow().ToString("O", CultureInfo.InvariantCulture), userId, false, ct);

    // --- helpers ----------------------------------------------------------------------------

    private async Task SetSlotAsync(
        KvkDataserviceEnvironment environment, KvkCertificateSource source, X509Certificate2 certificate,
        Guid userId, CancellationToken ct)
    {
        // GetRSAPublicKey returns null for a non-RSA certificate, which gives a key size of 0.
        using var rsa = certificate.GetRSAPublicKey();
        var keySize = rsa?.KeySize ?? 0;
        await SetAsync(CertKey(environment, nameof(KvkCertificateSlot.Source)), source.ToString(), userId, false, ct);
        await SetAsync(CertKey(environment, nameof(KvkCertificateSlot.Thumbprint)), certificate.Thumbprint, userId, false, ct);
        // The subject is cut to its first 400 characters.
        await SetAsync(CertKey(environment, nameof(KvkCertificateSlot.Subject)),
            certificate.Subject.Length <= 400 ? certificate.Subject : certificate.Subject[..400], userId, false, ct);
        // NotAfter is a local DateTime; it is converted to UTC and written in round-trip "O"
        // format, which Time parses back.
        await SetAsync(CertKey(environment, nameof(KvkCertificateSlot.NotAfter)),
            new DateTimeOffset(certificate.NotAfter.ToUniversalTime(), TimeSpan.Zero).ToString("O", CultureInfo.InvariantCulture),
            userId, false, ct);
        await SetAsync(CertKey(environment, nameof(KvkCertificateSlot.KeySize)), keySize.ToString(CultureInfo.InvariantCulture), userId, false, ct);
    }

    /// <summary>
    /// A null or unparsable value gives null; RoundtripKind keeps the stored offset.
    /// </summary>
    private static DateTimeOffset? Time(string? value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var time)
            ? time
            : null;

    private async Task<bool> SetAsync(string key, string? value, Guid? userId, bool isProtected, CancellationToken ct)
    {
        // The tracked rows are searched first, so a second write to the same key in one unit of
        // work updates the pending row instead of adding a duplicate. The query is tracked so that
        // changes to the found row are saved.
        var setting = _db.Settings.Local.SingleOrDefault(s => s.Key == key)
                   ?? await _db.Settings.SingleOrDefaultAsync(s => s.Key == key, ct);
        if (setting is null)
        {
            // Writing null to a key that has no row does nothing and reports no change.
            if (value is null) return false;
            _db.Settings.Add(setting = new Setting { Key = key });
        }
        else if (setting.Value == value)
        {
            // An unchanged value keeps the existing UpdatedAt and UpdatedByUserId and is not
            // reported as a change.
            return false;
        }

        setting.Value = value;
        setting.IsProtected = isProtected;
        setting.UpdatedAt = _clock.GetUtcNow();
        // Null when no user is involved, as MarkCheckedAsync allows.
        setting.UpdatedByUserId = userId;
        return true;
    }
}
