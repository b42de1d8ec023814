/*
 * Runs the RVO fetch and match in the background, at most one run at a time, and starts it once a
 * day on a schedule. RvoJobs keeps the job state behind a lock: TryStart marks the run as running
 * and launches it, and RunAsync writes the outcome back when it ends. RvoScheduleService checks
 * about once a minute whether the day's fetch is due, records the day, then waits for the run to
 * finish. AddRvo registers the schedule service as both a singleton and the hosted service, so
 * both refer to the same instance.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.Backup;
using CustomerPortal.Services.LawWatch;

namespace CustomerPortal.Services.Rvo;

/// <summary>One run at a time, under a lock, in the background. Started by a user or by
/// the daily schedule.</summary>
public class RvoJobs
{
    private readonly object _lock = new();
    /// <summary>
    /// Every field starts as null or false. Each update copies the record with `with`, so fields
    /// that are not set keep their previous values.
    /// </summary>
    private LawWatchJobState _state = new(false, null, null, null, null, null);
    private readonly IServiceScopeFactory _scopes;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly TimeProvider _clock;
    private readonly ILogger<RvoJobs> _logger;

    /// <summary>The state of the last or current fetch and match.</summary>
    public LawWatchJobState State { get { lock (_lock) return _state; } }

    /// <summary>The running task, if any.</summary>
    public Task Current { get; private set; } = Task.CompletedTask;

    public RvoJobs(IServiceScopeFactory scopes, IHostApplicationLifetime lifetime, TimeProvider clock, ILogger<RvoJobs> logger)
    {
        _scopes = scopes;
        _lifetime = lifetime;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>From a user, or from the schedule (no user then).</summary>
    public bool TryStart(string trigger, Guid? userId, string? userName)
    {
        lock (_lock)
        {
            // The check and the set happen under one lock, so two callers can never both start a
            // run.
            if (_state.Running) return false;
            // Only Running and StartedUtc change here, so while a run is going the Last* fields
            // still describe the previous run.
            _state = _state with { Running = true, StartedUtc = _clock.GetUtcNow() };
            // The run is tied to ApplicationStopping, so host shutdown cancels it.
            Current = Task.Run(() => RunAsync(trigger, userId, userName, _lifetime.ApplicationStopping));
            return true;
        }
    }

    private async Task RunAsync(string trigger, Guid? userId, string? userName, CancellationToken ct)
    {
        // These defaults are what gets recorded if the fetch throws: not ok, and no item count.
        bool ok = false; int? newItems = null; string? message = null;
        try
        {
            await using var scope = _scopes.CreateAsyncScope();
            var summary = await scope.ServiceProvider.GetRequiredService<RvoTracker>().FetchAsync(trigger, userId, userName, ct);
            ok = summary.Ok;
            // New and changed items are counted together: for example, 3 new plus 2 changed is
            // recorded as 5.
            newItems = summary.New + summary.Changed;
            message = summary.Error;
        }
        catch (OperationCanceledException) { message = "Stopped."; }
        catch (Exception ex)
        {
            _logger.LogError(ex, "The RVO fetch failed.");
            message = ex.Message;
        }
        finally
        {
            // This runs on every exit path, including cancellation, so Running is always cleared
            // and a later TryStart can succeed.
            lock (_lock)
                _state = _state with { Running = false, FinishedUtc = _clock.GetUtcNow(), LastOk = ok, LastNewItems = newItems, LastMessage = message };
        }
    }
}

/// <summary>The once-a-day fetch and match, per the settings' fetch time.</summary>
public class RvoScheduleService : BackgroundService
{
    private readonly MaintenanceState _maintenance;
    private readonly IServiceScopeFactory _scopes;
    private readonly RvoJobs _jobs;
    private readonly TimeProvider _clock;
    private readonly ILogger<RvoScheduleService> _logger;

    public RvoScheduleService(MaintenanceState
        moving, IServiceScopeFactory scopes, RvoJobs jobs, TimeProvider clock, ILogger<RvoScheduleService> logger)
    {
        _maintenance = moving;
        _scopes = scopes;
        _jobs = jobs;
        _clock = clock;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The first check waits five minutes after startup.
        await Task.Delay(TimeSpan.FromMinutes(5), _clock, stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            if (_maintenance.Active)
            {
                await Task.Delay(MaintenanceState.PausedRecheck, stoppingToken);
                continue;
            }
            // Failures are logged and the loop goes on. Cancellation is not caught here, so it
            // ends the loop.
            try { await RunIfDueAsync(stoppingToken); }
            catch (Exception ex) when (ex is not OperationCanceledException) { _logger.LogError(ex, "The RVO schedule check failed."); }
            await Task.Delay(TimeSpan.FromMinutes(1), _clock, stoppingToken);
        }
    }

    /// <summary>Starts the fetch if it is due and waits for it; true if it ran.</summary>
    public async Task<bool> RunIfDueAsync(CancellationToken ct)
    {
        await using var scope = _scopes.CreateAsyncScope();
        var settings = await scope.ServiceProvider.GetRequiredService<RvoSettingsStore>().GetAsync(ct);
        if (!settings.Enabled) return false;

        var now = _clock.GetLocalNow();
        var values = scope.ServiceProvider.GetRequiredService<RvoSettingsStore>().Values;
        // The day is stored as a "yyyy-MM-dd" string under the key below.
        var last = LawWatchSchedule.ParseDay(await values.GetValueAsync("Rvo:LastFetchDay", ct));
        if (!LawWatchSchedule.FetchDue(now, settings.FetchAt, last)) return false;
        // If a run is already going, the day is not recorded, so the check is tried again on the
        // next pass.
        if (!_jobs.TryStart("schedule", null, null)) return false;

        // The day is recorded before waiting on the run, so it counts as fetched even if the run
        // later fails or is stopped.
        await values.SetValueAsync("Rvo:LastFetchDay", DateOnly.FromDateTime(now.DateTime).ToString("yyyy-MM-dd"), ct);
        await scope.ServiceProvider.GetRequiredService<AppDbContext>().SaveChangesAsync(ct);
        // Waiting here means the schedule loop makes no further check until this run ends.
        await _jobs.Current;
        return true;
    }
}

/// <summary>Registers the RVO services and the daily schedule.</summary>
public static class RvoServices
{
    public static IServiceCollection AddRvo(this IServiceCollection services)
    {
        services.AddScoped<RvoSettingsStore>();
        services.AddScoped<RvoTracker>();
        services.AddScoped<RvoDigestSection>();
        services.AddSingleton<RvoJobs>();
        services.AddSingleton<RvoScheduleService>();
        // The hosted service is resolved from the singleton registration rather than built
        // separately.
        services.AddHostedService(sp => sp.GetRequiredService<RvoScheduleService>());
        return services;
    }
}
