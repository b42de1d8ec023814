using CustomerPortal.Data;

using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Woz;

/// <summary>
/// The Woz API key, stored in the database. The key is encrypted with data
/// protection; the settings row records who changed it and when.
/// </summary>
public class WozSettingsStore(
  AppDbContext db,
  IDataProtectionProvider protection,
  TimeProvider clock)
{
  /// <summary>
  /// The purpose string of data protection. Changing it would make all existing
  /// keys unreadable, so it stays.
  /// </summary>
  private IDataProtector Protector => protection.CreateProtector("CustomerPortal.WozSettings.v2");

  /// <summary>Key of the settings table.</summary>
  public const string ApiKeyKey = "Woz:ApiKey";

  /// <summary>
  /// Reads the current settings. The decrypted Woz API key is returned for
  /// internal use.
  /// </summary>
  public async Task<WozSettings> GetAsync(CancellationToken ct = default)
  {
    // The prefix filter loads every Woz setting in one query; only the API key is read from it.
    var stored = await db.Settings.AsNoTracking()
      .Where(s => s.Key.StartsWith("Woz:"))
      .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

    var settings = new WozSettings();

    var encrypted = stored.GetValueOrDefault(ApiKeyKey);

    // A missing row, a null value or an empty string all leave the key unset without calling data
    // protection.
    if (encrypted is { Length: > 0 })
    {
      try
      {
        settings.ApiKey = Protector.Unprotect(encrypted);
      }
      catch (System.Security.Cryptography.CryptographicException)
      {
        // undecryptable (different installation): treat as not set rather than failing
        settings.ApiKey = null;
      }
    }

    return settings;
  }

  /// <summary>
  /// Saves the API key. If <paramref name="clearKey" /> is true the stored key is
  /// removed, otherwise a set <paramref name="newApiKey" /> replaces it (an empty
  /// value leaves the stored key unchanged).
  /// </summary>
  /// <returns>The list of changed setting groups (for the audit trail).</returns>
  public async Task<List<string>> SaveAsync(string? newApiKey, bool clearKey, Guid userId, CancellationToken ct = default)
  {
    var changed = new List<string>();

    if (clearKey)
    {
      // Clearing a key that was never stored returns false, so nothing is added to the audit list.
      if (await SetAsync(ApiKeyKey, null, userId, isProtected: true, ct: ct))
      {
        changed.Add("API key removed");
      }
    }
    else if (!string.IsNullOrWhiteSpace(newApiKey))
    {
      // Saving the same plaintext again still counts as a change, because each protection produces
      // a different ciphertext.
      await SetAsync(ApiKeyKey, Protector.Protect(newApiKey.Trim()), userId, isProtected: true, ct: ct);
      changed.Add("API key");
    }

    return changed;
  }

  /// <summary>
  /// Creates or updates a setting. Returns true if the stored value actually
  /// changed.
  /// </summary>
  private async Task<bool> SetAsync(
    string key,
    string? value,
    Guid userId,
    bool isProtected,
    CancellationToken ct)
  {
    var entry = await db.Settings.SingleOrDefaultAsync(s => s.Key == key, ct);

    // A null value never creates a row; it only overwrites an existing one.
    if (entry is null)
    {
      if (value is null)
      {
        return false;
      }

      entry = new Setting { Key = key };
      db.Settings.Add(entry);
    }
    else if (entry.Value == value)
    {
      return false;
    }

    // The entity is only changed in the context; the caller must save the context for it to
    // persist.
    entry.Value = value;
    entry.IsProtected = isProtected;
    entry.UpdatedAt = clock.GetUtcNow();
    entry.UpdatedByUserId = userId;

    return true;
  }
}
