using System;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using CustomerPortal.Data;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Kvk;

// The KVK connection, kept in Settings: the environment and the API key. The key is stored encrypted.
public class KvkSettingsStore(AppDbContext db, IDataProtectionProvider protection, TimeProvider clock)
{
    public const string ApiKeyKey = "Kvk:ApiKey";
    public const string EnvironmentKey = "Kvk:Environment";

    private readonly AppDbContext _db = db;
    private readonly IDataProtectionProvider _protection = protection;
    private readonly TimeProvider _clock = clock;

    // The "CustomerPortal.KvkSettings" purpose string. "v1" lets it rotate later in one place.
    private IDataProtector Protector => _protection.CreateProtector("CustomerPortal.KvkSettings.v1");

    public async Task<KvkSettings> GetAsync(CancellationToken ct = default)
    {
        // Only rows under the "Kvk:" prefix are read, so other settings never reach this
        // dictionary; duplicate keys cannot occur because SetAsync looks rows up by a single key.
        var rows = await _db.Settings.AsNoTracking().Where(s => s.Key.StartsWith("Kvk:"))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

        var settings = new KvkSettings
        {
            Environment = rows.GetValueOrDefault(EnvironmentKey) == "Production"
                ? KvkEnvironment.Production
                : KvkEnvironment.Test,
        };

        if (rows.GetValueOrDefault(ApiKeyKey) is { Length: > 0 } stored)
        {
            try
            {
                // A value that can no longer be decrypted shows as "no key" rather than an error.
                settings.ApiKey = Protector.Unprotect(stored);
            }
            catch (CryptographicException)
            {
                settings.ApiKey = null;
            }
        }
        return settings;
    }

    // Returns the human-readable names of what changed.
    public async Task<List<string>> SaveAsync(
        KvkEnvironment environment, string? newApiKey, bool clearKey, Guid userId, CancellationToken ct = default)
    {
        var changed = new List<string>();

        // The enum name is stored, which is the text GetAsync compares against "Production".
        if (await SetAsync(EnvironmentKey, environment.ToString(), userId, false, ct))
        {
            changed.Add("Environment");
        }

        // Clearing wins over a new key when both are given; the new key is then ignored.
        if (clearKey)
        {
            if (await SetAsync(ApiKeyKey, null, userId, true, ct))
            {
                changed.Add("API key removed");
            }
        }
        else if (!string.IsNullOrWhiteSpace(newApiKey))
        {
            // Trimmed before it is encrypted, so pasted whitespace does not end up in the key.
            await SetAsync(ApiKeyKey, Protector.Protect(newApiKey.Trim()), userId, true, ct);
            changed.Add("API key");
        }

        return changed;
    }

    /// <summary>
    /// Stages the change on the context without saving; returns false when the stored value already
    /// equals the new one, so no audit fields are touched for a no-op.
    /// </summary>
    private async Task<bool> SetAsync(
        string key, string? value, Guid userId, bool isProtected, CancellationToken ct)
    {
        var row = await _db.Settings.SingleOrDefaultAsync(s => s.Key == key, ct);
        if (row is null)
        {
            if (value is null)
            {
                return false; // clearing a key that is not there is no change
            }

            row = new Setting { Key = key };
            _db.Settings.Add(row);
        }
        else if (row.Value == value)
        {
            return false;
        }

        row.Value = value;
        row.IsProtected = isProtected;
        row.UpdatedAt = _clock.GetUtcNow();
        row.UpdatedByUserId = userId;
        return true;
    }
}
