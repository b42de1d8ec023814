using System.Runtime.CompilerServices;

namespace CustomerPortal.Services.Backup;

/// <summary>
/// Runs one backup job at a time, in the background, and remembers how the last one went so the Backup page can
/// show it.
/// </summary>
/// <remarks>
/// It opens its own scope to resolve the pipeline, because a job outlives the request that started it: <see cref="OffsiteBackup"/>
/// should not run on a scope shared with whatever is rendering the page.
/// </remarks>
public class BackupJobs(
    IServiceScopeFactory scopes,
    IHostApplicationLifetime lifetime,
    TimeProvider clock,
    ILogger<BackupJobs> logger)
{
    private readonly object _lock = new();
    private BackupJobState _state = new(false, null, null, null, null, null, null);

    /// <summary>What is running, and what the last job finished with.</summary>
    public BackupJobState State
    {
        get
        {
            lock (_lock)
            {
                return _state;
            }
        }
    }

    /// <summary>
    /// The job that is running, or one that has already finished.
    /// </summary>
    public Task Current { get; private set; } = System.Threading.Tasks.Task.CompletedTask;

    /// <summary>
    /// Tells anyone reading <see cref="State"/> what the job is doing, so the Backup page can say more than "running".
    /// </summary>
    /// <remarks>
    /// A call while nothing is running is ignored.
    /// </remarks>
    public void Report(string step)
    {
        lock (_lock)
        {
            if (_state.Running)
            {
                _state = _state with { Step = step };
            }
        }
    }

    /// <summary>
    /// Starts <paramref name="kind"/> in the background unless one is already running, and says whether it did.
    /// </summary>
    public bool TryStart(BackupJobKind kind, Guid? userId, string? userName, string? destination = null,
        string trigger = "manual", string? name = null)
    {
        lock (_lock)
        {
            if (_state.Running)
            {
                return false;
            }

            // The new state keeps LastOk and LastMessage, so the page still shows the previous
            // outcome while this job runs; StartedUtc is set here, inside the lock, so no second
            // caller can pass the Running check before it flips.
            _state = new BackupJobState(true, kind, null, clock.GetUtcNow(), null, _state.LastOk, _state.LastMessage);
            // Current is replaced under the same lock, so a caller awaiting it after a true
            // TryStart always gets this job. The token is the host's stopping token, not the
            // request's, so closing the page does not cancel the job.
            Current = Task.Run(() => RunAsync(kind, userId, userName, destination, trigger, name, lifetime.ApplicationStopping));
            return true;
        }
    }

    private async Task RunAsync(BackupJobKind kind, Guid? userId, string? userName, string? destination,
        string trigger, string? name, CancellationToken ct)
    {
        bool? ok = null;
        string? message = null;
        try
        {
            await using (var scope = scopes.CreateAsyncScope())
            {
                var offsite = scope.ServiceProvider.GetRequiredService<OffsiteBackup>();
                if (kind == BackupJobKind.Backup || kind == BackupJobKind.MovePackage)
                {
                    // A package move goes through the same pipeline as a backup, with "move"
                    // standing in for the trigger.
                    var result = await offsite.RunAsync(kind == BackupJobKind.MovePackage ? "move" : trigger, userId, userName, ct);
                    ok = result.Ok;
                    message = result.Ok ? result.FileName : result.Error;
                }
                else if (kind == BackupJobKind.Restore)
                {
                    try
                    {
                        var location = await scope.ServiceProvider.GetRequiredService<OneClickRestore>()
                            .PrepareAsync(destination ?? "", name ?? "", userId, userName, ct);
                        message = location;
                        ok = true;
                    }
                    catch (BackupDestinationException ex)
                    {
                        ok = false;
                        message = ex.Message;
                    }
                }
                else
                {
                    var result = await offsite.TestRestoreAsync(destination ?? "SharePoint", userId, userName, ct);
                    ok = result.Ok;
                    message = result.Summary;
                }
            }
        }
        catch (OperationCanceledException)
        {
            ok = false;
            message = "Stopped.";
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "The backup job {Kind} failed.", kind);
            ok = false;
            message = ex.Message;
        }
        finally
        {
            // The finally block always clears Running, even after an unexpected exception, so a
            // failed job cannot leave TryStart refusing forever.
            lock (_lock)
            {
                _state = _state with { Running = false, Step = null, FinishedUtc = clock.GetUtcNow(), LastOk = ok, LastMessage = message };
            }
        }
    }
}
