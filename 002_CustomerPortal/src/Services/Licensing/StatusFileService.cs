using CustomerPortal.Services.Backup;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace CustomerPortal.Services.Licensing;

/// <summary>
/// Checks the status file in the background: a few minutes after the start and then
/// once an hour. While the installation is being moved, it waits.
/// </summary>
public class StatusFileService(MaintenanceState moving, IServiceScopeFactory scopes,
    IHostEnvironment environment, TimeProvider clock, ILogger<StatusFileService> logger)
    : BackgroundService
{
    /// <summary>
    /// Returns at once in the Testing environment, so the host runs with no check at all; otherwise
    /// it loops until the host stops.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Never during the tests.
        if (environment.IsEnvironment("Testing"))
        {
            return;
        }

        // Let the start settle down before the first check.
        await Task.Delay(TimeSpan.FromMinutes(3), clock, stoppingToken);

        // Each pass either waits out a move or runs one check, then sleeps an hour; cancellation
        // ends any of the delays with OperationCanceledException, which leaves the method.
        while (!stoppingToken.IsCancellationRequested)
        {
            // While somebody is moving the installation, nothing is checked.
            if (moving.Active)
            {
                // Re-tests the move flag at the shorter pause interval instead of the hourly one,
                // so checking resumes soon after a move ends.
                await Task.Delay(MaintenanceState.PausedRecheck, stoppingToken);
                continue;
            }

            try
            {
                // A fresh scope each pass, because StatusFileCheck is registered scoped and must
                // not live as long as this singleton service.
                await using var scope = scopes.CreateAsyncScope();
                // RunIfDueAsync decides for itself whether a check is due, so an hourly wake-up
                // need not mean a download.
                await scope.ServiceProvider.GetRequiredService<StatusFileCheck>()
                    .RunIfDueAsync(stoppingToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // A status file that will not read or verify is not a reason to stop
                // checking: the next check tries again.
                logger.LogWarning(exception, "Reading the status file failed.");
            }

            // Then once an hour.
            await Task.Delay(TimeSpan.FromHours(1), clock, stoppingToken);
        }
    }
}
