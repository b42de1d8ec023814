using CustomerPortal.Services.Backup;

namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// Runs the <see cref="BulkIntakeProcessor" /> in the background: at once when an upload, an
/// approval or an added file knocks on <see cref="BulkIntakeSignal" />, and every minute in any case,
/// so overdue intakes are flagged too. Nothing runs during maintenance.
/// </summary>
public class BulkIntakeWorker(MaintenanceState moving, IServiceScopeFactory scopes,
    BulkIntakeSignal signal, ILogger<BulkIntakeWorker> logger) : BackgroundService
{
    /// <summary>The longest wait between two rounds.</summary>
    public static readonly TimeSpan Round = TimeSpan.FromMinutes(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            if (!moving.Active)
            {
                try
                {
                    await using var scope = scopes.CreateAsyncScope();
                    await scope.ServiceProvider.GetRequiredService<BulkIntakeProcessor>().RunAsync(stoppingToken);
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    logger.LogError(e, "The bulk intake processor failed; it tries again in the next round.");
                }
            }
            await signal.WaitAsync(Round, stoppingToken);
        }
    }
}
