using CustomerPortal.Data;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Bag;

/// <summary>
/// BAG API settings, stored in the portal database.
///
/// <para>The API key is stored protected with ASP.NET Core Data Protection.</para>
/// </summary>
public sealed class BagSettings
{
    public string? ApiKey { get; set; }

    /// <summary>
    /// A whitespace-only key counts as not configured.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(ApiKey);

    /// <summary>
    /// Shows at most the last four characters of the key.
    /// </summary>
    public string? MaskedKey => ApiKey is { Length: > 4 } key ? "…" + key[^4..] : ApiKey is null ? null : "…";
}

public class BagSettingsStore
{
    private readonly AppDbContext _db;
    private readonly IDataProtectionProvider _protection;
    private readonly TimeProvider _clock;

    public const string ApiKeyKey = "Bag:ApiKey";

    public BagSettingsStore(AppDbContext db, IDataProtectionProvider protection, TimeProvider clock) =>
        (_db, _protection, _clock) = (db, protection, clock);

    /// <summary>
    /// The purpose string binds the protected value; changing it makes every stored key unreadable.
    /// </summary>
    private IDataProtector Protector => _protection.CreateProtector("CustomerPortal.BagSettings.v1");

    public async Task<BagSettings> GetAsync(CancellationToken ct = default)
    {
        string? sealedValue = await _db.Settings.AsNoTracking()
            .Where(s => s.Key == ApiKeyKey).Select(s => s.Value).SingleOrDefaultAsync(ct);
        var result = new BagSettings();
        if (!string.IsNullOrEmpty(sealedValue))
        {
            // A key that no longer decrypts, e.g. after the key ring changed, reads as no key
            // saved instead of failing.
            try { result.ApiKey = Protector.Unprotect(sealedValue); }
            catch (System.Security.Cryptography.CryptographicException) { result.ApiKey = null; }
        }
        return result;
    }

    /// <summary>
    /// Returns names only — never the key. A blank new key with <paramref name="clearKey"/>
    /// false keeps what is stored.
    /// </summary>
    public async Task<List<string>> SaveAsync(string? newApiKey, bool clearKey, Guid userId, CancellationToken ct = default)
    {
        string? value;
        if (clearKey)
        {
            value = null;
        }
        else if (!string.IsNullOrWhiteSpace(newApiKey))
        {
            // The key is trimmed before protection so stray spaces from pasting are not sent as
            // part of the header.
            value = Protector.Protect(newApiKey.Trim());
        }
        else
        {
            return [];
        }

        Setting? setting = await _db.Settings.SingleOrDefaultAsync(s => s.Key == ApiKeyKey, ct);
        if (setting is null)
        {
            if (value is null)
            {
                return [];
            }
            // Removing a key that was never stored adds no row.
            _db.Settings.Add(setting = new Setting { Key = ApiKeyKey });
        }
        else if (setting.Value is null && value is null)
        {
            return [];
        }
        setting.Value          = value;
        setting.IsProtected    = true;
        setting.UpdatedAt      = _clock.GetUtcNow();
        setting.UpdatedByUserId = userId;

        // Changes are not saved here; the caller must save the context for them to persist.
        return [value is null ? "API key removed" : "API key"];
    }
}
