using CustomerPortal.Services.Backup;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.Recognition;

/// <summary>
///     The recognition service: a background worker which runs the recognition queue of the documents.
///     It runs all the time, yet only works when the portal switch ("RecognitionWorker") is on and the portal is not in
///     maintenance.
/// </summary>
public class RecognitionService(
    MaintenanceState moving,
    IServiceScopeFactory scopes,
    RecognitionSignal signal,
    RecognitionHealth health,
    IOptions<PortalOptions> options,
    ILogger<RecognitionService> logger) : BackgroundService
{
    /// <summary>How often it looks after on its own; new cases wake it up before that.</summary>
    private static readonly TimeSpan Autonomously = TimeSpan.FromSeconds(30);

    /// <summary>
    ///     Works the queue in a scope of its own. While the portal is in maintenance it stands still and looks in again
    ///     after a while. Once an hour it removes old text.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The switch is read once at start; when it is off the worker ends for good and health
        // shows why, so turning it on needs a restart.
        if (!options.Value.RecognitionWorker)
        {
            health.SwitchedOffInSettings = true;
            return;
        }

        health.StartedAt = DateTimeOffset.UtcNow;
        // Short pause so startup finishes before the first pass; a stop during it ends the method
        // by cancellation.
        await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
        var first = true;
        // MinValue makes the first successful pass also remove old text.
        var lastCleanUp = DateTimeOffset.MinValue;

        while (!stoppingToken.IsCancellationRequested)
        {
            // No scope or worker is made while maintenance is active; the loop only rechecks after
            // the pause.
            if (moving.Active) { await Task.Delay(MaintenanceState.PausedRecheck, stoppingToken); continue; }

            try
            {
                await using var scope = scopes.CreateAsyncScope();
                var worker = scope.ServiceProvider.GetRequiredService<RecognitionWorker>();
                // True only on the first pass; it stays true until a reset succeeds, since a
                // failure skips the next line.
                await worker.ResetInterruptedAsync(first, stoppingToken);
                first = false;
                await worker.RunAsync(stoppingToken);
                health.LastCheckAt = DateTimeOffset.UtcNow;
                if (DateTimeOffset.UtcNow - lastCleanUp > TimeSpan.FromHours(1))
                {
                    await worker.RemoveOldTextAsync(stoppingToken);
                    lastCleanUp = DateTimeOffset.UtcNow;
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                logger.LogError(e, "The recognition queue failed; it tries again shortly.");
                health.Error("The queue: " + e.GetType().Name + ": " + e.Message, DateTimeOffset.UtcNow);
            }

            // A signal cuts the thirty-second wait short.
            await signal.WaitAsync(Autonomously, stoppingToken);
        }
    }

}
