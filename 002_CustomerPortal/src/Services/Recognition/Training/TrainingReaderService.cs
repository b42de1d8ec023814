/*
 * A hosted loop drains the training queue: each round opens a fresh async scope, resolves the
 * scoped training service and reads waiting files one at a time until none remain. The first
 * successful round first puts back files left mid-read by an earlier run, and cleanup runs at most
 * hourly. While maintenance is active it only polls, and after each round it sleeps on the
 * training signal for up to thirty seconds, so a wake from an upload ends the wait early.
 */
using CustomerPortal.Services.Backup;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.Recognition.Training;

/// <summary>
/// Reads the uploaded training files one after the next, in a new scope each round.  It runs only when the recognition worker is
/// switched on, waits while maintenance is going on, cleans up once an hour, and sleeps until it is woken or half a minute has passed.
/// </summary>
public class TrainingReaderService : BackgroundService
{
    private readonly MaintenanceState                  moving;
    private readonly IServiceScopeFactory              scopes;
    private readonly TrainingSignal                    signal;
    private readonly IOptions<PortalOptions>           options;
    private readonly ILogger<TrainingReaderService>    logger;

    public TrainingReaderService(MaintenanceState                 moving,
                                 IServiceScopeFactory             scopes,
                                 TrainingSignal                   signal,
                                 IOptions<PortalOptions>          options,
                                 ILogger<TrainingReaderService>   logger)
    {
        this.moving   = moving;
        this.scopes   = scopes;
        this.signal   = signal;
        this.options  = options;
        this.logger   = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!options.Value.RecognitionWorker)
        {
            return;
        }

        await Task.Delay(TimeSpan.FromSeconds(3), stoppingToken);

        // This stays true until the reset succeeds, so a reset that throws is tried again next
        // round.
        var first     = true;
        // With MinValue the first round's gap is far above an hour, so cleanup runs straight away.
        var lastClean = DateTimeOffset.MinValue;

        while (!stoppingToken.IsCancellationRequested)
        {
            if (moving.Active)
            {
                await Task.Delay(MaintenanceState.PausedRecheck, stoppingToken);

                continue;
            }

            try
            {
                // Scoped services are created anew each round and disposed when the round ends.
                await using var scope = scopes.CreateAsyncScope();

                var service = scope.ServiceProvider.GetRequiredService<TrainingService>();

                if (first)
                {
                    await service.ResetInterruptedAsync(stoppingToken);

                    first = false;
                }

                while (!stoppingToken.IsCancellationRequested && await service.ReadNextAsync(stoppingToken))
                {
                }

                if (DateTimeOffset.UtcNow - lastClean > TimeSpan.FromHours(1))
                {
                    await service.CleanUpAsync(stoppingToken);

                    lastClean = DateTimeOffset.UtcNow;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "Reading training documents failed; it tries again shortly.");
            }

            // Timing out and being woken both just start the next round.
            await signal.WaitAsync(TimeSpan.FromSeconds(30), stoppingToken);
        }
    }
}
