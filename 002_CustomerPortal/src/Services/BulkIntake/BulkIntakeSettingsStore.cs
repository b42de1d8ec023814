/*
 * GetAsync starts from the defaults in BulkIntakeSettings and replaces a value only when its
 * stored row parses and lies in range, so a missing or garbled row falls back quietly. SaveAsync
 * reads the current values for the audit entry, removes overlap between the two lists, and stages
 * each row through SetAsync on the shared AppDbContext. Nothing is written until its final
 * SaveChangesAsync.
 */
using System.Globalization;
using CustomerPortal.Data;
using CustomerPortal.Services.Recognition;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// Reads and writes the bulk intake settings as five Setting rows, and records who changed them.
/// </summary>
public class BulkIntakeSettingsStore
{
    private readonly AppDbContext _db;
    private readonly AuditLog _audit;
    private readonly TimeProvider _clock;

    private const string MaxKey = "BulkIntake:MaxZipGigabytes";
    private const string ImportantKey = "BulkIntake:ImportantTypes";
    private const string NotNeededKey = "BulkIntake:NotNeededTypes";
    private const string EmployeeKey = "BulkIntake:EmployeeAnnualStatements";
    private const string ParallelKey = "BulkIntake:ParallelReads";

    public BulkIntakeSettingsStore(AppDbContext db, AuditLog audit, TimeProvider clock)
    {
        _db = db;
        _audit = audit;
        _clock = clock;
    }

    public async Task<BulkIntakeSettings> GetAsync(CancellationToken ct = default)
    {
        var values = await _db.Settings.AsNoTracking()
            .Where(s => s.Key == MaxKey || s.Key == ImportantKey || s.Key == NotNeededKey
                || s.Key == EmployeeKey || s.Key == ParallelKey)
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

        var settings = new BulkIntakeSettings();
        // NumberStyles.None accepts digits only, so "7" gives 7, while " 7", "-3", or a missing
        // row (null) fail and "60" fails the range, each keeping the default of 10.
        if (int.TryParse(values.GetValueOrDefault(MaxKey), NumberStyles.None, CultureInfo.InvariantCulture, out var max)
            && max is >= 1 and <= 50)
            settings.MaxZipGigabytes = max;
        // A stored empty string is not null and yields an empty set, so a list the user emptied
        // stays empty instead of reverting to the defaults.
        if (values.TryGetValue(ImportantKey, out var important) && important is not null)
            settings.ImportantTypes = Split(important);
        if (values.TryGetValue(NotNeededKey, out var notNeeded) && notNeeded is not null)
            settings.NotNeededTypes = Split(notNeeded);
        // Enum.TryParse also accepts numeric text such as "99", which IsDefined then rejects,
        // leaving the default bucket.
        if (Enum.TryParse<BulkBucket>(values.GetValueOrDefault(EmployeeKey), out var employee)
            && Enum.IsDefined(employee))
            settings.EmployeeAnnualStatementBucket = employee;
        // SaveAsync stores an empty string for null, which fails here and leaves ParallelReads
        // null, so the core-based default applies.
        if (int.TryParse(values.GetValueOrDefault(ParallelKey), NumberStyles.None, CultureInfo.InvariantCulture, out var parallel)
            && parallel is >= 1 and <= 64)
            settings.ParallelReads = parallel;
        return settings;
    }

    public async Task SaveAsync(BulkIntakeSettings settings, Guid userId, CancellationToken ct = default)
    {
        // Read before anything is staged, so this holds the stored values for the audit's before
        // half.
        var before = await GetAsync(ct);

        // Should a page have got the two lists crossed, or a stale page come back from the
        // browser, a type in both lists stays Important.
        settings.NotNeededTypes.ExceptWith(settings.ImportantTypes);

        await SetAsync(MaxKey, settings.MaxZipGigabytes.ToString(CultureInfo.InvariantCulture), userId, ct);
        // Sorting makes the stored text the same for the same set, whatever order the types were
        // added in.
        await SetAsync(ImportantKey, string.Join(",", settings.ImportantTypes.Order()), userId, ct);
        await SetAsync(NotNeededKey, string.Join(",", settings.NotNeededTypes.Order()), userId, ct);
        await SetAsync(EmployeeKey, settings.EmployeeAnnualStatementBucket.ToString(), userId, ct);
        await SetAsync(ParallelKey, settings.ParallelReads?.ToString(CultureInfo.InvariantCulture) ?? "", userId, ct);
        _audit.Add("bulk_intake_settings.changed", metadata: new
        {
            before = new
            {
                before.MaxZipGigabytes,
                Important = before.ImportantTypes.Order(),
                NotNeeded = before.NotNeededTypes.Order(),
                Employee = before.EmployeeAnnualStatementBucket.ToString(),
                before.ParallelReads,
            },
            after = new
            {
                settings.MaxZipGigabytes,
                Important = settings.ImportantTypes.Order(),
                NotNeeded = settings.NotNeededTypes.Order(),
                Employee = settings.EmployeeAnnualStatementBucket.ToString(),
                settings.ParallelReads,
            },
        });
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Entries are trimmed and blanks dropped, so " woz,,woz " becomes the single entry woz, kept
    /// only if DocumentTypes.All contains it.
    /// </summary>
    private static HashSet<string> Split(string value) =>
        value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
             .Where(t => DocumentTypes.All.Contains(t))
             .ToHashSet();

    private async Task SetAsync(string key, string value, Guid userId, CancellationToken ct)
    {
        // The row is tracked, so the assignments below are saved by the caller's SaveChangesAsync;
        // SingleOrDefaultAsync throws if two rows share the key.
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
