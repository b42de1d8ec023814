/*
 * Runs a background loop that waits three minutes after start-up, then wakes every hour. On each
 * tick it skips the work while the shared MaintenanceState is active, and otherwise runs the
 * price-file check and then usage reporting in one fresh service scope. Failures are logged, and
 * the loop goes on until shutdown.
 */
using CustomerPortal.Services.Backup;

namespace CustomerPortal.Services.Licensing;

/// <summary>Records the month's usage and queues the monthly report.</summary>
public class UsageReportingService : BackgroundService
{
    private readonly MaintenanceState moving;
    private readonly IServiceScopeFactory scopes;
    private readonly ILogger<UsageReportingService> logger;

    public UsageReportingService(MaintenanceState moving,
        IServiceScopeFactory scopes, ILogger<UsageReportingService> logger)
    { this.moving = moving; this.scopes = scopes; this.logger = logger; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Catching the cancellation lets a shutdown during the start-up delay end the service
        // quietly.
        try { await Task.Delay(TimeSpan.FromMinutes(3), stoppingToken); }
        catch (OperationCanceledException) { return; }
        using var timer = new PeriodicTimer(TimeSpan.FromHours(1));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            // A skipped tick is not made up; the next try comes an hour later.
            if (moving.Active) continue;
            try
            {
                // A fresh scope per run, so the change tracker is short-lived.
                await using var scope = scopes.CreateAsyncScope();
                // Both calls share one try, so a failure here also skips usage reporting for this
                // tick.
                await scope.ServiceProvider.GetRequiredService<PriceFileCheck>().RunIfDueAsync(stoppingToken);
                await scope.ServiceProvider.GetRequiredService<UsageReporting>()
                    .RunAsync(stoppingToken);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // The filter lets cancellation escape and stop the loop; other errors only wait
                // for the next tick.
                logger.LogError(error, "Recording the usage or queuing the monthly usage report failed.");
            }
        }
    }
}
