/*
 * A hosted loop that first waits four minutes, then checks once a minute whether the daily fetch
 * or the weekly digest is due. It pauses while maintenance is active. It logs and survives any
 * failure except cancellation. It starts fetches through LawWatchJobs, so a scheduled fetch never
 * overlaps a manual one. Each check reads settings and last-run markers from a fresh scope and
 * saves a marker before running its action. The digest waits until a started fetch has finished.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.Backup;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.LawWatch;

/// <summary>Fetches once a day and sends a weekly digest.</summary>
public class LawWatchScheduleService : BackgroundService
{
    private readonly MaintenanceState _maintenance;
    private readonly IServiceScopeFactory _scopes;
    private readonly LawWatchJobs _jobs;
    private readonly TimeProvider _clock;
    private readonly ILogger<LawWatchScheduleService> _logger;

    public LawWatchScheduleService(MaintenanceState moving, IServiceScopeFactory scopes,
        LawWatchJobs jobs, TimeProvider clock, ILogger<LawWatchScheduleService> logger)
    {
        _maintenance = moving;
        _scopes = scopes;
        _jobs = jobs;
        _clock = clock;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Delay(TimeSpan.FromMinutes(4), _clock, stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            if (_maintenance.Active)
            {
                await Task.Delay(MaintenanceState.PausedRecheck, stoppingToken);
                continue;
            }

            // Cancellation is let through so the loop ends on shutdown. Any other error is logged
            // and the next tick tries again.
            try { await RunIfDueAsync(stoppingToken); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "The law-change schedule check failed.");
            }

            await Task.Delay(TimeSpan.FromMinutes(1), _clock, stoppingToken);
        }
    }

    /// <summary>
    /// Once per period, per action. The marker is written as soon as a fetch is started, so a
    /// fetch that fails still runs once that day rather than retrying on every tick.
    /// </summary>
    public async Task<(bool Fetched, int Digests)> RunIfDueAsync(CancellationToken ct)
    {
        await using var scope = _scopes.CreateAsyncScope();
        LawWatchSettingsStore store = scope.ServiceProvider.GetRequiredService<LawWatchSettingsStore>();
        AppDbContext db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        LawWatchSettings settings = await store.GetAsync(ct);
        DateTimeOffset now = _clock.GetLocalNow();

        bool fetched = false;
        if (settings.Enabled)
        {
            DateOnly? last = LawWatchSchedule.ParseDay(await store.GetValueAsync("LawWatch:LastFetchDay", ct));
            // If a manual run already holds the job, TryStart fails, no marker is written, and the
            // next tick checks again.
            if (LawWatchSchedule.FetchDue(now, settings.FetchAt, last) &&
                _jobs.TryStart("schedule", null, null))
            {
                // The marker is the local calendar day of now, written as yyyy-MM-dd.
                await store.SetValueAsync("LawWatch:LastFetchDay",
                    DateOnly.FromDateTime(now.DateTime).ToString("yyyy-MM-dd"), ct);

                // Saves the scope's context before waiting on the fetch, so the marker is stored
                // even though the wait may be long.
                await db.SaveChangesAsync(ct);
                await _jobs.Current;   // don't start the digest until the fetch has written
                fetched = true;
            }
        }

        // -1 means the digest did not run on this call, which is distinct from a run that sent
        // zero digests.
        int digests = -1;
        if (settings.DigestEnabled)
        {
            DateTimeOffset? last = await store.GetTimeAsync("LawWatch:LastDigestRun", ct);
            if (LawWatchSchedule.DigestDue(now, settings.DigestDay, settings.DigestAt,
                    last?.ToOffset(now.Offset)))
            {
                // The marker is saved before sending, so a digest that throws is not retried on
                // every tick.
                await store.SetTimeAsync("LawWatch:LastDigestRun", now, ct);
                await db.SaveChangesAsync(ct);
                digests = await scope.ServiceProvider.GetRequiredService<LawWatchDigest>()
                    .RunAsync("schedule", ct);
            }
        }
        return (fetched, digests);
    }
}
