using System.Collections.Concurrent;
using System.Globalization;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace CustomerPortal.Services.Integrations;

// When each activity key was last written, shared across requests so
// a run of uses does not write every time.
public sealed class IntegrationActivityMemory
{
    /// <summary>
    /// Values are the time a write succeeded; a failed write leaves the old time, so it retries
    /// next use.
    /// </summary>
    public ConcurrentDictionary<string, DateTimeOffset> Written { get; } = new();
}

// Notes when each integration last succeeded and failed, as Settings
// rows under a shared prefix. A success is noted at most every
// WriteEvery and a failure at most once a minute, unless the other
// outcome was written since.
public class IntegrationActivity
{
    public static readonly TimeSpan WriteEvery = TimeSpan.FromMinutes(10);

    private static readonly DateTimeOffsetToBinaryConverter Binary = new();

    private readonly AppDbContext db;
    private readonly IntegrationActivityMemory memory;
    private readonly TimeProvider clock;
    private readonly ILogger<IntegrationActivity> logger;

    public IntegrationActivity(AppDbContext db, IntegrationActivityMemory memory, TimeProvider clock, ILogger<IntegrationActivity> logger)
    {
        this.db = db;
        this.memory = memory;
        this.clock = clock;
        this.logger = logger;
    }

    public Task SucceededAsync(string integration, CancellationToken ct = default)
    {
        var now = clock.GetUtcNow();
        var ok = OkKey(integration);
        var failed = FailedKey(integration);
        // Skip only when the last success write is under WriteEvery old and no failure was written
        // at or after it, so a recovery is always noted.
        if (memory.Written.TryGetValue(ok, out var last) && now - last < WriteEvery
            && !(memory.Written.TryGetValue(failed, out var failure) && failure >= last))
            return Task.CompletedTask;

        // Round-trip "O" text, which ReadAsync parses back.
        return WriteAsync(ok, now.ToString("O", CultureInfo.InvariantCulture), now, ct);
    }

    public Task FailedAsync(string integration, bool keyRefused, CancellationToken ct = default)
    {
        var now = clock.GetUtcNow();
        var failed = FailedKey(integration);
        // Same throttle as success but one minute, and broken by a success written at or after the
        // last failure.
        if (memory.Written.TryGetValue(failed, out var last) && now - last < TimeSpan.FromMinutes(1)
            && !(memory.Written.TryGetValue(OkKey(integration), out var success) && success >= last))
            return Task.CompletedTask;

        // Suffix "|key" or "|other" carries the refused flag; ReadAsync treats anything but "key"
        // as not refused.
        return WriteAsync(failed, now.ToString("O", CultureInfo.InvariantCulture) + (keyRefused ? "|key" : "|other"), now, ct);
    }

    // A use whose outcome is already settled must not be undone by a
    // failure to note it: this is bookkeeping, and the next use writes
    // again.
    private async Task WriteAsync(string key, string value, DateTimeOffset now, CancellationToken ct)
    {
        try
        {
            // A DateTimeOffset as text would order by its text form,
            // and that is not chronological - so as a number.
            var ok = Binary.ConvertToProvider(now)!;
            // Upsert leaves IsProtected as first inserted; only Value and UpdatedAt change on
            // later writes.
            await db.Database.ExecuteSqlInterpolatedAsync(
                $"INSERT INTO Settings (Key, Value, IsProtected, UpdatedAt) VALUES ({key}, {value}, 0, {ok}) ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value, UpdatedAt = excluded.UpdatedAt", ct);
            // Remembered only after the statement completes, so throttling follows what reached
            // the store.
            memory.Written[key] = now;
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
        {
            // Only database and state errors are swallowed; cancellation and others still reach
            // the caller.
            logger.LogWarning("Could not note the use of {Key}: {Error}", key, ex.Message);
        }
    }

    // All activity rows share this prefix, so they are read with one query.
    public const string Prefix = "Integrations:Activity:";

    public static string OkKey(string integration) => Prefix + integration + ":Ok";
    public static string FailedKey(string integration) => Prefix + integration + ":Failed";

    public static async Task<Dictionary<string, ActivityState>> ReadAsync(AppDbContext db, CancellationToken ct = default)
    {
        var rows = await db.Settings.AsNoTracking()
            .Where(s => s.Key.StartsWith(Prefix))
            .Select(s => new { s.Key, s.Value })
            .ToListAsync(ct);
        var states = new Dictionary<string, ActivityState>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            // Integration names may hold colons; the outcome is the part after the last one.
            var name = row.Key[Prefix.Length..];
            var split = name.LastIndexOf(':');
            // A key with nothing before its last colon, or a null value, is skipped.
            if (split <= 0 || row.Value is null) continue;
            var integration = name[..split];
            var state = states.GetValueOrDefault(integration) ?? ActivityState.None;
            var parts = row.Value.Split('|');
            // Unparseable times are skipped, leaving any state already built for that integration.
            if (!DateTimeOffset.TryParse(parts[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var time))
                continue;
            states[integration] = name[(split + 1)..] switch
            {
                "Ok" => state with { LastSuccess = time },
                "Failed" => state with { LastFailure = time, KeyRefused = parts.Length > 1 && parts[1] == "key" },
                _ => state
            };
        }
        return states;
    }
}
