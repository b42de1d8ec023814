/*
 * Reads and writes two secure-message settings kept as string key/value rows in the Settings
 * table. GetAsync loads both keys in one query and falls back to defaults for missing or invalid
 * values. SaveAsync compares the requested values against those parsed values, stages only changed
 * keys through SetAsync, and returns labels for the audit row. Nothing here calls SaveChanges, so
 * the caller must commit.
 */
using System.Globalization;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.SecureMessages;

/// <summary>The two secure-message firm settings, both keys on the
/// <c>Settings</c> table. Reply notice is opt-in (default off).</summary>
public sealed record SecureMessageOptions(bool ReplyNoticeOnly, int OneOffDays);

public class SecureMessageSettings(AppDbContext db, TimeProvider clock)
{
    public const string ReplyModeKey = "SecureMessages:ReplyNoticeOnly";
    public const string OneOffDaysKey = "SecureMessages:OneOffDays";
    public const int DefaultOneOffDays = 14;
    public const int MaxOneOffDays = 90;

    public async Task<SecureMessageOptions> GetAsync(CancellationToken ct = default)
    {
        var rows = await db.Settings.AsNoTracking()
            .Where(s => s.Key == ReplyModeKey || s.Key == OneOffDaysKey)
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

        // A missing key yields null, which fails TryParse, so the result is 14; out-of-range
        // values such as "0" or "120" also give 14.
        var days = int.TryParse(rows.GetValueOrDefault(OneOffDaysKey), NumberStyles.Integer,
                       CultureInfo.InvariantCulture, out var d) && d is >= 1 and <= MaxOneOffDays
            ? d
            : DefaultOneOffDays;

        // Only the exact lowercase string "true" turns reply notice on; any other value, or no
        // row, reads as off.
        return new SecureMessageOptions(rows.GetValueOrDefault(ReplyModeKey) == "true", days);
    }

    /// <summary>The staff Settings tab. Returns the display names of what
    /// changed, for the audit row.</summary>
    public async Task<List<string>> SaveAsync(
        bool noticeOnly, int days, Guid userId, CancellationToken ct = default)
    {
        var before = await GetAsync(ct);
        var changed = new List<string>();

        if (before.ReplyNoticeOnly != noticeOnly)
        {
            await SetAsync(ReplyModeKey, noticeOnly ? "true" : "false", userId, ct);
            changed.Add("Replies to the advisor");
        }

        // Clamping happens before the compare, so 120 becomes 90, and if 90 is already stored
        // nothing is written or reported.
        days = Math.Clamp(days, 1, MaxOneOffDays);
        if (before.OneOffDays != days)
        {
            await SetAsync(OneOffDaysKey, days.ToString(CultureInfo.InvariantCulture), userId, ct);
            changed.Add("One-off access days");
        }

        return changed;
    }

    private async Task SetAsync(string key, string value, Guid userId, CancellationToken ct)
    {
        var row = await db.Settings.SingleOrDefaultAsync(s => s.Key == key, ct);
        // The first save of a key adds its row; later saves update the tracked row in place.
        if (row is null) db.Settings.Add(row = new Setting { Key = key });
        row.Value = value;
        row.UpdatedAt = clock.GetUtcNow();
        row.UpdatedByUserId = userId;
    }
}
