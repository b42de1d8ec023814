namespace CustomerPortal.Services.Wwft;

/// <summary>Runs <see cref="WwftDaily.RunIfDueAsync"/> every hour, so the daily WWFT work happens once each day.</summary>
public class WwftDailyService(IServiceScopeFactory scopes, ILogger<WwftDailyService> logger) : BackgroundService
{
    public static readonly TimeSpan Every = TimeSpan.FromHours(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                using var scope = scopes.CreateScope();
                await scope.ServiceProvider.GetRequiredService<WwftDaily>().RunIfDueAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "The daily WWFT work failed.");
            }
            await Task.Delay(Every, stoppingToken);
        }
    }
}
