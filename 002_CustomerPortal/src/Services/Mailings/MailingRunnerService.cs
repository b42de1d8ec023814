using CustomerPortal.Services.Backup;

namespace CustomerPortal.Services.Mailings;

/// <summary>
/// Hardcoded background loop: every minute it looks for mailings that are due and sends
/// them — unless maintenance mode is on.
/// </summary>
public class MailingRunnerService(MaintenanceState moving, IServiceScopeFactory scopes,
                                  ILogger<MailingRunnerService> logger) : BackgroundService
{
    /// <summary>
    /// The loop ends only when stoppingToken is cancelled; a failed run is logged and the next tick
    /// tries again.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            if (moving.Active)
                continue; // no mail during maintenance; the next tick catches up
            try
            {
                // A fresh scope per tick gives each run its own scoped services, so nothing
                // outlives one pass.
                await using var scope = scopes.CreateAsyncScope();
                var runner = scope.ServiceProvider.GetRequiredService<MailingRunner>();
                await runner.RunDueAsync(ct: stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "Running scheduled mailings failed.");
            }
        }
    }
}
