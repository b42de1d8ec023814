/*
 * Runs an hourly background loop that asks OnboardingService to queue reminders. A tick is skipped
 * while maintenance is active. Each run resolves the service from a fresh scope, and a failure is
 * logged so the next hour still runs.
 */
using CustomerPortal.Services.Backup;

namespace CustomerPortal.Services.Onboarding;

public partial class OnboardingService
{
}

/// <summary>
/// Queues the onboarding reminders once an hour. Runs are skipped while
/// maintenance is active.
/// </summary>
public class OnboardingReminderService(
    MaintenanceState moving, IServiceScopeFactory scopes, ILogger<OnboardingReminderService> logger)
    : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using PeriodicTimer timer = new(TimeSpan.FromHours(1));
        // The first run comes one hour after startup. Cancelling stoppingToken ends the wait and
        // the loop.
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            if (moving.Active)
                continue;
            try
            {
                // A new scope for each run releases scoped dependencies when the run ends.
                await using AsyncServiceScope scope = scopes.CreateAsyncScope();
                await scope.ServiceProvider.GetRequiredService<OnboardingService>().RemindAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "Queuing onboarding reminders failed.");
            }
        }
    }
}
