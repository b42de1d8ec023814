/*
 * Reads and writes the backup configuration as key/value rows in the shared settings table, with
 * every key starting with the Backup: prefix. GetAsync loads all prefixed rows in one query and
 * rebuilds a BackupSettings, keeping the object's own defaults for any missing or unparsable value
 * and decrypting the four secrets. SaveAsync writes the plain fields and SetSecretAsync writes the
 * encrypted ones, both through SetAsync. SetAsync only stages changes on the DbContext; nothing
 * here calls SaveChanges, so the caller has to. Per-destination status and the restore-test result
 * are stored as JSON text, and WarningAsync combines them with the settings to decide whether a
 * backup is overdue.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using CustomerPortal.Data;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Backup;

/// <summary>
/// Stores the backup configuration in the ordinary settings table, under a <c>Backup:</c> key
/// prefix.
///
/// Secrets (the archive password and the SFTP credentials) are encrypted with ASP.NET Core Data
/// Protection before they land in the database.
/// </summary>
public class BackupSettingsStore(AppDbContext db, IDataProtectionProvider protection, TimeProvider clock)
{
    /// <summary>
    /// GetAsync filters on this prefix, so it also loads the status and restore-test rows, which it
    /// simply never looks up.
    /// </summary>
    public const string Prefix = "Backup:";
    public const string PasswordKey = $"{Prefix}Password";
    public const string SftpPasswordKey = $"{Prefix}SftpPassword";
    public const string SftpPrivateKeyKey = $"{Prefix}SftpPrivateKey";
    public const string SftpPassphraseKey = $"{Prefix}SftpPrivateKeyPassphrase";
    public const string LastScheduledRunKey = $"{Prefix}LastScheduledRun";
    public const string FailureNotifiedKey = $"{Prefix}FailureNotified";
    public const string RestoreTestKey = $"{Prefix}RestoreTest";

    /// <summary>
    /// How the backup has been doing per destination.
    /// </summary>
    public const string StatusPrefix = $"{Prefix}Status:";
    public const string PasswordRevealKey = $"{Prefix}PasswordReveal";
    public const string RestoreResultKey = $"{Prefix}RestoreResult";

    /// <summary>The encrypted secrets this service manages.</summary>
    static readonly string[] ProtectedKeys = [PasswordKey, SftpPasswordKey, SftpPrivateKeyKey, SftpPassphraseKey];

    /// <summary>
    /// Two days without a successful backup is treated as an outage.
    /// </summary>
    public static readonly TimeSpan WarnAfter = TimeSpan.FromDays(2);

    /// <summary>
    /// The purpose string is part of the encryption; if it changes, every stored secret fails to
    /// decrypt and Unprotect reads it as unset.
    /// </summary>
    IDataProtector Protector => protection.CreateProtector("CustomerPortal.BackupSettings.v1");

    public async Task<BackupSettings> GetAsync(CancellationToken ct = default)
    {
        // ToDictionaryAsync throws if two rows share a key.
        var values = await db.Settings.AsNoTracking().Where(s => s.Key.StartsWith(Prefix))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

        string? V(string name) => values.GetValueOrDefault(Prefix + name);
        // NumberStyles.None rejects signs and whitespace, so "30" gives 30 but "-5" or " 30" falls
        // back to the default.
        int Int(string name, int fallback)
            => int.TryParse(V(name), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : fallback;

        var settings = new BackupSettings();
        // Only the exact lowercase "true" that SaveAsync writes enables this, so "True" reads as
        // false.
        settings.Enabled = V("Enabled") == "true";
        // The text must be exactly two-digit HH:mm, as SaveAsync writes it; "7:30" fails and the
        // default RunAt stays.
        if (TimeOnly.TryParseExact(V("RunAt"), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var runAt))
            settings.RunAt = runAt;
        settings.HourlyEnabled = V("HourlyEnabled") == "true";
        if (TimeOnly.TryParseExact(V("HourlyFrom"), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var hourlyFrom))
            settings.HourlyFrom = hourlyFrom;
        if (TimeOnly.TryParseExact(V("HourlyUntil"), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var hourlyUntil))
            settings.HourlyUntil = hourlyUntil;
        // This reads back the text that Destinations.ToString() writes in SaveAsync, and the match
        // is case-sensitive.
        if (Enum.TryParse<BackupDestinations>(V("Destinations"), out var parsed))
            settings.Destinations = parsed;
        // A missing library keeps the object's default, while the optional values below become
        // null.
        settings.SharePointLibrary = V("SharePointLibrary") ?? settings.SharePointLibrary;
        // SaveAsync does not write this key; GetSecurityAsync passes it on as LegacyFolder.
        settings.SharePointFolder = V("SharePointFolder");
        settings.SharePointLockedLibrary = V("SharePointLockedLibrary");
        // RoundtripKind pairs with the "o" format used in SaveAsync, so the stored offset
        // survives.
        settings.SharePointLockedAt = DateTimeOffset.TryParse(V("SharePointLockedAt"), CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var locked) ? locked : null;
        settings.LocalFolder = V("LocalFolder");
        settings.LocalKeepHourly = Int("LocalKeepHourly", settings.LocalKeepHourly);
        settings.LocalKeepDaily = Int("LocalKeepDaily", settings.LocalKeepDaily);
        settings.SftpHost = V("SftpHost");
        // The port is parsed first because SftpHosts.Clean takes the host and port together and
        // its result replaces both.
        settings.SftpPort = Int("SftpPort", settings.SftpPort);
        (settings.SftpHost, settings.SftpPort) = SftpHosts.Clean(settings.SftpHost, settings.SftpPort);
        settings.SftpUserName = V("SftpUserName");
        settings.SftpFolder = V("SftpFolder") ?? settings.SftpFolder;
        settings.SftpHostKeyFingerprint = V("SftpHostKeyFingerprint");
        settings.KeepDaily = Int("KeepDaily", settings.KeepDaily);
        settings.KeepWeekly = Int("KeepWeekly", settings.KeepWeekly);
        settings.KeepMonthly = Int("KeepMonthly", settings.KeepMonthly);
        // Secrets are looked up by their full key constants, which already carry the prefix, so V
        // is not used.
        settings.Password = Unprotect(values.GetValueOrDefault(PasswordKey));
        settings.SftpPassword = Unprotect(values.GetValueOrDefault(SftpPasswordKey));
        settings.SftpPrivateKey = Unprotect(values.GetValueOrDefault(SftpPrivateKeyKey));
        settings.SftpPrivateKeyPassphrase = Unprotect(values.GetValueOrDefault(SftpPassphraseKey));
        return settings;
    }

    string? Unprotect(string? value)
    {
        // Null or empty means no secret, and the protector is not called.
        if (string.IsNullOrEmpty(value)) return null;
        try { return Protector.Unprotect(value); }
        // A damaged value or a changed key ring reads as "no secret set" rather than as an
        // error on every page load; the next save overwrites it.
        catch (CryptographicException) { return null; }
    }

    /// <summary>Saves everything but the secrets and returns the names of the settings that changed.</summary>
    public async Task<List<string>> SaveAsync(BackupSettings settings, Guid userId, CancellationToken ct = default)
    {
        // Names are reported without the prefix, and only for rows whose stored value actually
        // changed.
        var changed = new List<string>();
        (string Name, string? Value)[] plain =
        [
            ("Enabled", settings.Enabled ? "true" : "false"),
            ("RunAt", settings.RunAt.ToString("HH:mm", CultureInfo.InvariantCulture)),
            ("HourlyEnabled", settings.HourlyEnabled ? "true" : "false"),
            ("HourlyFrom", settings.HourlyFrom.ToString("HH:mm", CultureInfo.InvariantCulture)),
            ("HourlyUntil", settings.HourlyUntil.ToString("HH:mm", CultureInfo.InvariantCulture)),
            ("Destinations", settings.Destinations.ToString()),
            ("SharePointLibrary", settings.SharePointLibrary.Trim()),
            ("SharePointLockedLibrary", Trimmed(settings.SharePointLockedLibrary)),
            ("SharePointLockedAt", settings.SharePointLockedAt?.ToString("o", CultureInfo.InvariantCulture)),
            ("LocalFolder", Trimmed(settings.LocalFolder)),
            ("LocalKeepHourly", settings.LocalKeepHourly.ToString(CultureInfo.InvariantCulture)),
            ("LocalKeepDaily", settings.LocalKeepDaily.ToString(CultureInfo.InvariantCulture)),
            ("SftpHost", Trimmed(SftpHosts.Clean(settings.SftpHost, settings.SftpPort).Host)),
            ("SftpPort", SftpHosts.Clean(settings.SftpHost, settings.SftpPort).Port.ToString(CultureInfo.InvariantCulture)),
            ("SftpUserName", Trimmed(settings.SftpUserName)),
            ("SftpFolder", settings.SftpFolder.Trim()),
            ("SftpHostKeyFingerprint", Trimmed(settings.SftpHostKeyFingerprint)),
            ("KeepDaily", settings.KeepDaily.ToString(CultureInfo.InvariantCulture)),
            ("KeepWeekly", settings.KeepWeekly.ToString(CultureInfo.InvariantCulture)),
            ("KeepMonthly", settings.KeepMonthly.ToString(CultureInfo.InvariantCulture)),
        ];
        // A null value, such as Trimmed("  "), creates no row where none exists but clears an
        // existing one.
        foreach (var (name, value) in plain)
        {
            if (await SetAsync(Prefix + name, value, userId, isProtected: false, ct)) changed.Add(name);
        }
        return changed;
    }

    /// <summary>Stores or clears (empty string) one encrypted secret. Returns whether the stored value changed.</summary>
    public async Task<bool> SetSecretAsync(string key, string? value, Guid? userId, CancellationToken ct = default)
    {
        // Only the four secret keys are accepted; any other key throws, so plain settings cannot
        // be marked protected here.
        if (!ProtectedKeys.Contains(key)) throw new ArgumentException("Not a backup secret.", nameof(key));
        // Null or empty clears the secret. Protect output differs on every call, so saving the
        // same secret again still counts as a change.
        return await SetAsync(key, string.IsNullOrEmpty(value) ? null : Protector.Protect(value!), userId, isProtected: true, ct);
    }

    /// <summary>
    /// SingleOrDefaultAsync throws if two rows share the key.
    /// </summary>
    public async Task<string?> GetValueAsync(string key, CancellationToken ct = default)
        => await db.Settings.AsNoTracking().Where(s => s.Key == key).Select(s => s.Value).SingleOrDefaultAsync(ct);

    /// <summary>
    /// A null user marks the write as made by the system, not by a person.
    /// </summary>
    public Task<bool> SetValueAsync(string key, string?value, CancellationToken ct = default)
        => SetAsync(key, value, userId: null, isProtected: false, ct);

    /// <summary>
    /// A missing row or unreadable JSON gives a fresh default status.
    /// </summary>
    public async Task<BackupDestinationStatus> GetStatusAsync(string destination, CancellationToken ct = default)
        => Read<BackupDestinationStatus>(await GetValueAsync(StatusPrefix + destination, ct)) ?? new();

    /// <summary>
    /// The status is serialized with default options, matching the defaults Read uses.
    /// </summary>
    public Task SetStatusAsync(string destination, BackupDestinationStatus status, CancellationToken ct = default)
        => SetValueAsync(StatusPrefix + destination, JsonSerializer.Serialize(status));

    /// <summary>
    /// Null means no restore test has been recorded or the stored JSON could not be read.
    /// </summary>
    public async Task<BackupRestoreTest?> GetRestoreTestAsync(CancellationToken ct = default)
        => Read<BackupRestoreTest>(await GetValueAsync(RestoreTestKey, ct));

    /// <summary>
    /// What the archive password protects you from, independent of what this instance can read.
    /// </summary>
    public async Task<BackupSecurity> GetSecurityAsync(CancellationToken ct = default)
    {
        // PasswordStrong is only reported true when a password is actually set.
        var settings = await GetAsync(ct);
        return new BackupSecurity(
            PasswordSet: settings.HasPassword,
            PasswordStrong: settings.HasPassword && settings.PasswordStrong,
            UsesSharePoint: settings.UsesSharePoint,
            SharePointLibrary: settings.SharePointLibrary,
            SharePointLocked: settings.SharePointLocked,
            SharePointLockedAt: settings.SharePointLocked ? settings.SharePointLockedAt : null,
            LegacyFolder: settings.SharePointFolder);
    }

    /// <summary>
    /// Records that the configured library is write-only.
    /// </summary>
    public async Task SetSharePointLockedAsync(bool locked, Guid userId, CancellationToken ct = default)
    {
        var settings = await GetAsync(ct);
        // The library name is trimmed the same way SaveAsync trims SharePointLibrary, so both
        // stored names match.
        settings.SharePointLockedLibrary = locked ? settings.SharePointLibrary.Trim() : null;
        settings.SharePointLockedAt = locked ? clock.GetUtcNow() : null;
        // All plain settings are written again, but SetAsync skips unchanged rows, so normally
        // only the two lock fields change.
        await SaveAsync(settings, userId, ct);
    }

    /// <summary>
    /// Whether to show the "Backup überfällig" warning, and the last success it is based on.
    /// </summary>
    public async Task<(bool Warn, DateTimeOffset? LastUtc)?> WarningAsync(DateTimeOffset utcNow, CancellationToken ct = default)
    {
        var settings = await GetAsync(ct);
        // Null means no verdict: the portal shows no warning when backups are off or not
        // configured.
        if (!settings.Enabled || !settings.IsConfigured) return null;

        // The newest success over the destinations this configuration uses.
        DateTimeOffset? lastUtc = null;
        // Only destinations this configuration uses are checked; the default branch covers "Sftp".
        foreach (var key in new[] { "Local", "SharePoint", "Sftp" }
            .Where(k => k switch
            {
                "Local" => settings.UsesLocal,
                "SharePoint" => settings.UsesSharePoint,
                _ => settings.UsesSftp,
            }))
        {
            var last = (await GetStatusAsync(key, ct)).LastSuccessUtc;
            // One destination with a recent success is enough to hold back the warning, even if
            // another destination is failing.
            if (last is { } t && (lastUtc is null || t > lastUtc))
            {
                lastUtc = last;
            }
        }

        // With WarnAfter at two days, a last success 47 or exactly 48 hours ago gives no warning,
        // 49 hours does, and no success at all gives (true, null).
        if (lastUtc is { } newest && utcNow - newest <= WarnAfter) return (false, lastUtc);

        return (true, lastUtc);
    }

    static T? Read<T>(string? json) where T : class
    {
        if (string.IsNullOrEmpty(json)) return null;
        // Default deserialization options are used, so the JSON must match what
        // JsonSerializer.Serialize wrote.
        try { return JsonSerializer.Deserialize<T>(json); }
        // Hand-edited or truncated by hand, so "no result yet" rather than a page that will not load.
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Blank or whitespace-only input is stored as null, not as an empty string.
    /// </summary>
    static string? Trimmed(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    async Task<bool> SetAsync(string key, string? value, Guid? userId, bool isProtected, CancellationToken ct)
    {
        // A setting added or loaded earlier in this context but not yet saved is found in Local
        // first, so it is neither queried again nor added twice.
        var setting = db.Settings.Local.SingleOrDefault(s => s.Key == key)
            ?? await db.Settings.SingleOrDefaultAsync(s => s.Key == key, ct);
        if (setting is null)
        {
            // When there is no row and no value, nothing is created and nothing counts as changed.
            if (value is null) return false;
            db.Settings.Add(setting = new Setting { Key = key });
        }
        else if (setting.Value == value) return false;

        // An existing row set to null is kept with a null value, not deleted.
        setting.Value = value;
        setting.IsProtected = isProtected;
        // The time comes from the injected TimeProvider, which lets tests control it.
        setting.UpdatedAt = clock.GetUtcNow();
        setting.UpdatedByUserId = userId;
        // True means a change is tracked on the context, not yet written to the database.
        return true;
    }
}
