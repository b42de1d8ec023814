/*
 * Keeps the security page's operator decisions as JSON values in the Settings table, either under
 * a fixed key or under AcceptedPrefix followed by a check key. Each write goes through SetAsync,
 * which adds or changes a tracked setting without saving. The caller then adds its audit entry, if
 * any, and calls SaveChangesAsync. Reads use no-tracking queries and pass the stored value to
 * Read, which returns null for a missing or unparsable value instead of throwing.
 */
using System.Globalization;
using System.Text.Json;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Security;

public sealed record ManualRestoreTest(DateOnly Date, string By, DateTimeOffset At);

public class SecurityDecisions(AppDbContext db, AuditLog audit, TimeProvider clock)
{
    /// <summary>What the operator decided about one control, to the setting key.</summary>
    public const string AcceptedPrefix = "SecurityPage:Accepted:";

    public const string RestoreTestKey = "SecurityPage:ManualRestoreTest";
    public const string SummaryKey = "SecurityPage:LastSummary";

    public const string AcceptedEvent = "security.check_accepted";
    public const string AcceptRemovedEvent = "security.check_accept_removed";
    public const string RestoreTestEvent = "security.restore_test_recorded";

    /// <summary>The stored reason is bounded, so any consumer can rely on that.</summary>
    public const int MaxReason = 300;

    /// <summary>
    /// Web defaults also match property names case-insensitively when reading, so values written
    /// with other casing still load.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json =
        new(System.Text.Json.JsonSerializerDefaults.Web); // camelCase

    /// <summary>
    /// Strips the prefix from each key, so "SecurityPage:Accepted:defender" comes back as
    /// "defender". This matches the result keys that SecurityReportBuilder looks up. Settings whose
    /// JSON doesn't parse are left out.
    /// </summary>
    public async Task<Dictionary<string, SecurityAcceptance>> AcceptedAsync(CancellationToken ct = default)
    {
        var settings = await db.Settings.AsNoTracking()
            .Where(s => s.Key.StartsWith(AcceptedPrefix))
            .ToListAsync(ct);

        // Ordinal comparison means keys match only with exactly the stored case.
        var result = new Dictionary<string, SecurityAcceptance>(StringComparer.Ordinal);
        foreach (var setting in settings)
        {
            var acceptance = Read<SecurityAcceptance>(setting.Value);
            if (acceptance is not null)
                result[setting.Key[AcceptedPrefix.Length..]] = acceptance;
        }

        return result;
    }

    public async Task AcceptAsync(string key, string reason, Guid userId, string userName, CancellationToken ct = default)
    {
        // The reason is trimmed before it is cut, so outer spaces don't use up the limit. A
        // 310-character reason keeps its first 300 characters, and the audit entry records that
        // shortened text.
        reason = reason.Trim();
        if (reason.Length > MaxReason)
            reason = reason[..MaxReason];

        var acceptance = new SecurityAcceptance(reason, userName, clock.GetUtcNow());
        await SetAsync(AcceptedPrefix + key, JsonSerializer.Serialize(acceptance, Json), ct);

        audit.Add(AcceptedEvent, userId: userId, targetType: "SecurityCheck", targetId: key, data: new { key, reason });
        await db.SaveChangesAsync(ct);
    }

    public async Task<bool> RemoveAcceptanceAsync(string key, Guid userId, CancellationToken ct = default)
    {
        // Returns false, with no audit entry and no save, when the check has no stored acceptance.
        var setting = await db.Settings.SingleOrDefaultAsync(s => s.Key == AcceptedPrefix + key, ct);
        if (setting is null)
            return false;

        db.Settings.Remove(setting);
        audit.Add(AcceptRemovedEvent, userId: userId, targetType: "SecurityCheck", targetId: key, data: new { key });
        await db.SaveChangesAsync(ct);
        return true;
    }

    public async Task<ManualRestoreTest?> RestoreTestAsync(CancellationToken ct = default)
        => Read<ManualRestoreTest>(await db.Settings.AsNoTracking()
            .Where(s => s.Key == RestoreTestKey)
            .Select(s => s.Value)
            .SingleOrDefaultAsync(ct));

    /// <summary>Records that the operator performed a restore test — not a check against the backup itself.</summary>
    public async Task RecordRestoreTestAsync(DateOnly date, Guid userId, string userName, CancellationToken ct = default)
    {
        var test = new ManualRestoreTest(date, userName, clock.GetUtcNow());
        await SetAsync(RestoreTestKey, JsonSerializer.Serialize(test, Json), ct);
        // The invariant culture keeps the audit date in the form yyyy-MM-dd whatever the server's
        // regional settings are.
        audit.Add(RestoreTestEvent, userId: userId, data: new { date = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) });
        await db.SaveChangesAsync(ct);
    }

    public async Task<SecuritySummary?> SummaryAsync(CancellationToken ct = default)
        => Read<SecuritySummary>(await db.Settings.AsNoTracking()
            .Where(s => s.Key == SummaryKey)
            .Select(s => s.Value)
            .SingleOrDefaultAsync(ct));

    public async Task SaveSummaryAsync(SecuritySummary summary, CancellationToken ct = default)
    {
        await SetAsync(SummaryKey, JsonSerializer.Serialize(summary, Json), ct);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>For the health endpoint — the same answer as on the page.</summary>
    public static SecuritySummary? ReadSummary(string json) => Read<SecuritySummary>(json);

    /// <summary>
    /// The query is tracked so that a change to an existing row is picked up by the caller's
    /// SaveChangesAsync. This method never saves, so every caller must save afterwards.
    /// </summary>
    private async Task SetAsync(string key, string value, CancellationToken ct)
    {
        var setting = await db.Settings.SingleOrDefaultAsync(s => s.Key == key, ct);
        if (setting is null)
            db.Settings.Add(new Setting { Key = key, Value = value, UpdatedAt = clock.GetUtcNow() });
        else
        {
            setting.Value = value;
            setting.UpdatedAt = clock.GetUtcNow();
        }
    }

    /// <summary>
    /// Only JsonException is caught. A null or empty value, or malformed JSON, gives null instead
    /// of breaking the page or the health endpoint.
    /// </summary>
    private static T? Read<T>(string? json) where T : class
    {
        if (string.IsNullOrEmpty(json))
            return null;

        try { return JsonSerializer.Deserialize<T>(json, Json); }
        catch (JsonException) { return null; }
    }
}
