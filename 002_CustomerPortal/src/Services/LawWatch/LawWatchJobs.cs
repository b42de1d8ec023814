/*
 * Keeps one law-change fetch running in the background and records how the last one ended.
 * TryStart marks the shared state as running under a lock and hands RunAsync to the thread pool.
 * RunAsync resolves the scoped tracker in its own scope and always writes the outcome back under
 * the same lock. Callers poll State, or await Current to wait for the run.
 */
namespace CustomerPortal.Services.LawWatch;

/// <summary>
/// Runs one law-change fetch at a time, in the background, so the admin page can return
/// immediately and poll for the result. Singleton for its state, scope for the tracker.
/// </summary>
public class LawWatchJobs
{
    private readonly IServiceScopeFactory _scopes;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly TimeProvider _clock;
    private readonly ILogger<LawWatchJobs> _logger;
    private readonly object _lock = new();
    /// <summary>
    /// Starts with no run recorded. Each update replaces the whole record, so a reader always sees
    /// one consistent snapshot.
    /// </summary>
    private LawWatchJobState _state = new(false, null, null, null, null, null);

    public LawWatchJobs(IServiceScopeFactory scopes, IHostApplicationLifetime lifetime,
        TimeProvider clock, ILogger<LawWatchJobs> logger)
    {
        _scopes = scopes;
        _lifetime = lifetime;
        _clock = clock;
        _logger = logger;
        Current = Task.CompletedTask;
    }

    public LawWatchJobState State
    {
        get { lock (_lock) return _state; }
    }

    /// <summary>
    /// Stays completed until the first start, then holds the task of the most recent run.
    /// </summary>
    public Task Current { get; private set; }

    public bool TryStart(string trigger, Guid? userId, string? userName)
    {
        lock (_lock)
        {
            // A call made while a run is going returns false and leaves the state unchanged.
            if (_state.Running) return false;
            // The finishing fields of the previous run are kept, so during a run FinishedUtc can
            // be older than StartedUtc.
            _state = _state with { Running = true, StartedUtc = _clock.GetUtcNow() };
            // RunAsync's finally needs this lock, so the state cannot flip back to not running
            // before Current is assigned. Stopping the app cancels the run.
            Current = Task.Run(() => RunAsync(trigger, userId, userName, _lifetime.ApplicationStopping));
            return true;
        }
    }

    private async Task RunAsync(string trigger, Guid? userId, string? userName, CancellationToken ct)
    {
        bool ok = false;
        int? added = null;
        string? message = null;
        try
        {
            await using var scope = _scopes.CreateAsyncScope();
            LawWatchFetchSummary r = await scope.ServiceProvider.GetRequiredService<LawWatchTracker>()
                .FetchAsync(trigger, userId, userName, ct);
            ok = r.Ok;
            added = r.NewItems;
            // On failure, the errors of the failed sources are joined, so two failing sources with
            // errors a and b give "a; b".
            message = r.Ok ? null
                : string.Join("; ", r.Sources.Where(s => !s.Ok).Select(s => s.Error));
        }
        catch (OperationCanceledException)
        {
            message = "Stopped.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "The law-change fetch failed.");
            message = ex.Message;
        }
        finally
        {
            lock (_lock)
            {
                _state = _state with
                {
                    Running = false,
                    FinishedUtc = _clock.GetUtcNow(),
                    LastOk = ok,
                    LastNewItems = added,
                    LastMessage = message,
                };
            }
        }
    }
}
