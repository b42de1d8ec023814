/*
 * Builds the security report in the background, first three minutes after start and then every six
 * hours. It skips any run that falls while maintenance is active.
 */
using CustomerPortal.Services.Backup;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CustomerPortal.Services.Security;

public sealed class SecurityReportService(
    IServiceScopeFactory scopes,
    MaintenanceState maintenance,
    ILogger<SecurityReportService> logger) : BackgroundService
{
    public static readonly TimeSpan FirstAfter = TimeSpan.FromMinutes(3);
    public static readonly TimeSpan Every = TimeSpan.FromHours(6);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // A cancellation during either delay reaches the outer catch and ends the service
            // without an error.
            await Task.Delay(FirstAfter, stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                if (!maintenance.Active)
                {
                    try
                    {
                        // A new scope for each run gives the builder fresh scoped dependencies,
                        // which are disposed when the run ends.
                        await using var scope = scopes.CreateAsyncScope();
                        await scope.ServiceProvider.GetRequiredService<SecurityReportBuilder>()
                            .BuildAsync(ct: stoppingToken);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        logger.LogWarning(ex, "The security report could not be built.");
                    }
                }

                // The wait starts after the build finishes, so runs are six hours plus the build
                // time apart. A run skipped for maintenance waits the full interval.
                await Task.Delay(Every, stoppingToken);
            }
        }
        catch (OperationCanceledException) { }
    }
}
