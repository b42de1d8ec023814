/*
 * Loads and saves three recognition settings as string rows in the Settings table, falling back to
 * the defaults in RecognitionSettings when a row is missing or cannot be read. Saving reads the
 * current values first, stages each key's row (existing or new) with a timestamp and the user,
 * adds one audit entry holding before and after, and commits everything in one SaveChangesAsync.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Recognition;

/// <summary>What the settings page shows and saves.</summary>
public class RecognitionSettings
{
    [Display(Name = "Read uploaded files and suggest the requested document")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// The Range bounds apply when the form is validated; GetAsync itself accepts any stored
    /// positive number.
    /// </summary>
    [Display(Name = "Keep the read text for (days)")]
    [Range(1, 3650)]
    public int TextDays { get; set; } = 90;

    [Display(Name = "File recognised documents in a folder per kind of document (Bank, Belastingen, Identiteit...)")]
    public bool AutoFile { get; set; } = true;
}

/// <summary>Reads and writes the recognition settings. Every change goes into the audit log.</summary>
public class RecognitionSettingsStore
{
    private const string EnabledKey = "Recognition:Enabled";
    private const string TextDaysKey = "Recognition:TextDays";
    private const string AutoFileKey = "Recognition:AutoFile";

    private readonly AppDbContext _db;
    private readonly AuditLog _audit;
    private readonly TimeProvider _clock;

    public RecognitionSettingsStore(AppDbContext db, AuditLog audit, TimeProvider clock)
    {
        _db = db;
        _audit = audit;
        _clock = clock;
    }

    public async Task<RecognitionSettings> GetAsync(CancellationToken ct = default)
    {
        var rows = await _db.Settings.AsNoTracking()
            .Where(s => s.Key == EnabledKey || s.Key == TextDaysKey || s.Key == AutoFileKey)
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

        var settings = new RecognitionSettings();
        if (rows.GetValueOrDefault(EnabledKey) is { } enabled)
        {
            // Any stored value other than "0" counts as on, and a missing row keeps the default of
            // true.
            settings.Enabled = enabled != "0";
        }

        if (rows.GetValueOrDefault(AutoFileKey) is { } autoFile)
        {
            settings.AutoFile = autoFile != "0";
        }

        // NumberStyles.None rejects signs, spaces and separators, so "-5" or " 30" fail to parse
        // and the default 90 stays; a stored 0 is skipped by the days > 0 check.
        if (int.TryParse(rows.GetValueOrDefault(TextDaysKey), NumberStyles.None, CultureInfo.InvariantCulture, out var days) && days > 0)
        {
            settings.TextDays = days;
        }

        return settings;
    }

    public async Task SaveAsync(RecognitionSettings settings, Guid userId, CancellationToken ct = default)
    {
        // Read before the writes so the audit entry records the old values.
        var before = await GetAsync(ct);
        await SetAsync(EnabledKey, settings.Enabled ? "1" : "0", userId, ct);
        await SetAsync(TextDaysKey, settings.TextDays.ToString(CultureInfo.InvariantCulture), userId, ct);
        await SetAsync(AutoFileKey, settings.AutoFile ? "1" : "0", userId, ct);

        _audit.Add("recognition.settings_changed", null, null, null, new { before, after = settings });
        await _db.SaveChangesAsync(ct);
    }

    private async Task SetAsync(string key, string value, Guid userId, CancellationToken ct)
    {
        // Only stages the change; nothing reaches the database until SaveAsync saves, so all three
        // keys and the audit entry are written together.
        var row = await _db.Settings.SingleOrDefaultAsync(s => s.Key == key, ct);
        if (row is null)
        {
            row = new Setting { Key = key };
            _db.Settings.Add(row);
        }

        row.Value = value;
        row.UpdatedAt = _clock.GetUtcNow();
        row.UpdatedByUserId = userId;
    }
}
