/*
 * Reads and writes on/off notification toggles kept as rows in the settings table. Each getter
 * goes through IsOnAsync, so a kind counts as on unless its row holds "false". SaveAsync runs
 * SetAsync once per supplied toggle, and SetAsync edits or adds only the rows whose value differs.
 * The changes are gathered into one dictionary, so one audit entry and one save cover them all,
 * and nothing is written when no toggle moved.
 */
namespace CustomerPortal.Services;

using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Operator-controlled notification toggles, stored in the `settings` table. Every kind defaults
/// to on.
/// </summary>
public class NotificationSettings(AppDbContext db, AuditLog audit, TimeProvider clock)
{
    /// <summary>
    /// These strings are the Key values of rows in the settings table, shared by the reads and the
    /// writes below.
    /// </summary>
    public const string UploadsKey = "Notifications:Uploads";
    public const string CustomerChangesKey = "Notifications:CustomerChanges";

    public const string RequestUploadsKey = "Notifications:RequestUploads";
    public const string RequestCompleteKey = "Notifications:RequestComplete";

    public const string WwftDigestKey = "Notifications:WwftDigest";

    public Task<bool> UploadEmailsAsync(CancellationToken ct = default) => IsOnAsync(UploadsKey, ct);
    public Task<bool> CustomerChangeEmailsAsync(CancellationToken ct = default) => IsOnAsync(CustomerChangesKey, ct);
    public Task<bool> RequestUploadEmailsAsync(CancellationToken ct = default) => IsOnAsync(RequestUploadsKey, ct);
    public Task<bool> RequestCompleteEmailsAsync(CancellationToken ct = default) => IsOnAsync(RequestCompleteKey, ct);
    public Task<bool> WwftDigestEmailsAsync(CancellationToken ct = default) => IsOnAsync(WwftDigestKey, ct);

    /// <summary>
    /// Persists the toggles and audits each one that actually changed. The optional flags are
    /// left untouched when not supplied.
    /// </summary>
    public async Task SaveAsync(bool uploads, bool customerChanges, Guid userId, CancellationToken ct = default,
        bool? requestUploads = null, bool? requestComplete = null, bool? wwftDigest = null)
    {
        // SetAsync fills this map with display name to from/to pairs, so the audit entry lists
        // only the toggles that moved.
        var changes = new Dictionary<string, object?>();
        if (wwftDigest is { } wd) await SetAsync(WwftDigestKey, "WwftDigestEmails", wd, userId, changes, ct);
        if (requestUploads is { } ru) await SetAsync(RequestUploadsKey, "RequestUploadEmails", ru, userId, changes, ct);
        if (requestComplete is { } rc) await SetAsync(RequestCompleteKey, "RequestCompleteEmails", rc, userId, changes, ct);
        await SetAsync(UploadsKey, "UploadEmails", uploads, userId, changes, ct);
        await SetAsync(CustomerChangesKey, "CustomerChangeEmails", customerChanges, userId, changes, ct);
        if (changes.Count > 0)
        {
            audit.Add("notification_settings.changed", changes: changes);
            await db.SaveChangesAsync(ct);
        }
    }

    // A missing or unrecognised row counts as on, matching the code defaults.
    private async Task<bool> IsOnAsync(string key, CancellationToken ct) =>
        await db.Settings.AsNoTracking().Where(s => s.Key == key).Select(s => s.Value).SingleOrDefaultAsync(ct) != "false";

    private async Task SetAsync(string key, string name, bool enabled, Guid userId, Dictionary<string, object?> changes, CancellationToken ct)
    {
        // This query is tracked, unlike the one in IsOnAsync, so the edits below are picked up by
        // the later SaveChangesAsync in SaveAsync.
        var setting = await db.Settings.SingleOrDefaultAsync(s => s.Key == key, ct);
        // This uses the same rule as IsOnAsync: with no row and enabled true, current is true, so
        // the method returns without creating a row.
        var current = setting?.Value != "false";
        if (current == enabled) return;

        if (setting == null)
        {
            setting = new Setting { Key = key };
            db.Settings.Add(setting);
        }
        setting.Value = enabled ? "true" : "false";
        setting.UpdatedAt = clock.GetUtcNow();
        setting.UpdatedByUserId = userId;
        // For example, turning uploads off from the default records UploadEmails as from true to
        // false.
        changes[name] = new { from = current, to = enabled };
    }
}
