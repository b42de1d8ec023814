namespace CustomerPortal.Services.Persons;

using CustomerPortal.Data;
using CustomerPortal.Services.Backup;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;

/// <summary>
/// Once an hour, queues the stakeholder ID reminders through <see cref="StakeholderIds"/>, skipping the round while maintenance is active.
/// </summary>
public class StakeholderReminderService(MaintenanceState moving, IServiceScopeFactory scopes, ILogger<StakeholderReminderService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The first tick comes an hour after start, so nothing is queued at startup.
        using var timer = new PeriodicTimer(TimeSpan.FromHours(1));

        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            // No reminders are queued during maintenance; the next tick tries again.
            if (moving.Active)
                continue;

            try
            {
                // A fresh scope each round gives StakeholderIds its own scoped services, which are
                // disposed before the next tick.
                await using var scope = scopes.CreateAsyncScope();
                await scope.ServiceProvider.GetRequiredService<StakeholderIds>().RemindAsync(stoppingToken);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                logger.LogError(e, "Queuing stakeholder ID reminders failed.");
            }
        }
    }
}
