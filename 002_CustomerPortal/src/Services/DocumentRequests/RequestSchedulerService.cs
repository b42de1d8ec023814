using CustomerPortal.Services.Backup;

namespace CustomerPortal.Services.DocumentRequests;

/// <summary>
/// The scheduler's tick: once an hour <see cref="RequestScheduler.RunAsync"/> sends the recurring
/// requests that are due, skipping the round while maintenance is active.
/// </summary>
public class RequestSchedulerService(MaintenanceState moving, IServiceScopeFactory scopes,
    ILogger<RequestSchedulerService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromHours(1));
        do
        {
            if (moving.Active) continue;
            try
            {
                await using var scope = scopes.CreateAsyncScope();
                await scope.ServiceProvider.GetRequiredService<RequestScheduler>().RunAsync(stoppingToken);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                logger.LogError(e, "Sending the recurring document requests failed.");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
