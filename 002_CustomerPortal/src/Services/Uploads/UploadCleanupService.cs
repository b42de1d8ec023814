using CustomerPortal.Services.Backup;
using CustomerPortal.Services.VirusScan;

namespace CustomerPortal.Services.Uploads;

/// <summary>
/// The upload clean-ups: every few minutes the idle sessions are ended; once an hour the old
/// quarantine, scan and spool files go; the duplicate clean-up runs when recognition knocks on
/// <see cref="DuplicateCleanupSignal"/>, and once an hour in any case. Nothing runs during
/// maintenance.
/// </summary>
public class UploadCleanupService(MaintenanceState moving, IServiceScopeFactory scopes,
    DuplicateCleanupSignal signal, TimeProvider clock, ILogger<UploadCleanupService> logger) : BackgroundService
{
    /// <summary>The longest wait between two rounds.</summary>
    public static readonly TimeSpan Round = TimeSpan.FromMinutes(5);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var lastHourly = DateTimeOffset.MinValue;
        while (!stoppingToken.IsCancellationRequested)
        {
            var woken = await signal.WaitAsync(Round, stoppingToken);
            if (moving.Active) continue;
            try
            {
                await using var scope = scopes.CreateAsyncScope();
                await scope.ServiceProvider.GetRequiredService<UploadService>().AbandonIdleAsync(stoppingToken);
                var hourly = clock.GetUtcNow() - lastHourly > TimeSpan.FromHours(1);
                if (hourly)
                {
                    scope.ServiceProvider.GetRequiredService<UploadScan>().PurgeOld();
                    lastHourly = clock.GetUtcNow();
                }
                if (woken || hourly)
                {
                    var cleanup = scope.ServiceProvider.GetRequiredService<DuplicateUploadCleanup>();
                    // More to hash is picked up by the next round rather than all at once.
                    if ((await cleanup.RunAsync(stoppingToken)).MoreToDo) signal.Wake();
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                logger.LogError(e, "The upload clean-up failed; it tries again in the next round.");
            }
        }
    }
}
