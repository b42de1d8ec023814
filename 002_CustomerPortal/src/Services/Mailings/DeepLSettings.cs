using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using CustomerPortal.Data;

namespace CustomerPortal.Services.Mailings;

/// <summary>Decrypted runtime view of the DeepL settings store.</summary>
public sealed class DeepLSettings
{
    public string? ApiKey { get; set; }
    /// <summary>
    /// A key of only whitespace counts as not configured.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(ApiKey);

    /// <summary>Free keys carry a ":fx" suffix.</summary>
    public bool IsFree => ApiKey?.Trim().EndsWith(":fx", StringComparison.Ordinal) == true;

    /// <summary>Masked rendering for the UI.</summary>
    public string? MaskedKey => ApiKey is { Length: > 4 } k ? "…" + k[^4..] : ApiKey is null ? null : "…";
}

/// <summary>
/// <c>Settings</c> row store for the DeepL API key, encrypted at rest with ASP.NET Core Data
/// Protection (purpose <c>CustomerPortal.DeepLSettings.v1</c>).
/// </summary>
public class DeepLSettingsStore(AppDbContext db, IDataProtectionProvider protection, TimeProvider clock)
{
    public const string ApiKeyKey = "DeepL:ApiKey";

    /// <summary>
    /// The purpose string must never change, or every stored value becomes unreadable and GetAsync
    /// reports the key as unset.
    /// </summary>
    private IDataProtector Protector => protection.CreateProtector("CustomerPortal.DeepLSettings.v1");

    public async Task<DeepLSettings> GetAsync(CancellationToken ct = default)
    {
        var raw = await db.Settings.AsNoTracking()
            .Where(s => s.Key == ApiKeyKey).Select(s => s.Value).SingleOrDefaultAsync(ct);
        var settings = new DeepLSettings();
        if (!string.IsNullOrEmpty(raw))
        {
            // A value that cannot be unprotected yields an unconfigured view rather than an error.
            try { settings.ApiKey = Protector.Unprotect(raw); }
            catch (System.Security.Cryptography.CryptographicException) { settings.ApiKey = null; } // rotated key — leave it unset
        }
        return settings;
    }

    /// <summary>
    /// Upserts the key (only when a new value is supplied or an explicit clear is requested).
    /// Returns a change summary.
    /// </summary>
    public async Task<List<string>> SaveAsync(string? newApiKey, bool clearKey, Guid userId, CancellationToken ct = default)
    {
        // A clear request wins over any supplied key; a blank key without a clear changes nothing
        // and returns an empty list.
        string? storedValue;
        string change;
        if (clearKey) { storedValue = null; change = "API key removed"; }
        else if (!string.IsNullOrWhiteSpace(newApiKey)) { storedValue = Protector.Protect(newApiKey.Trim()); change = "API key"; }
        else return [];

        // The row is tracked so the caller's SaveChanges persists the edits; this method never
        // saves by itself.
        var row = await db.Settings.SingleOrDefaultAsync(s => s.Key == ApiKeyKey, ct);
        if (row is null)
        {
            if (storedValue is null) return [];          // clear of an unset key — nothing to do
            row = new Data.Setting { Key = ApiKeyKey };
            db.Settings.Add(row);
        }
        else if (row.Value == storedValue) return [];    // submitted value already stored — skip a no-op write

        row.Value = storedValue;
        // Set even when the value is cleared to null, so the flag stays true for this row.
        row.IsProtected = true;
        row.UpdatedAt = clock.GetUtcNow();
        row.UpdatedByUserId = userId;
        return [change];
    }
}
