namespace CustomerPortal.Services.Recognition.Training;

using CustomerPortal.Services.Backup;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

/// <summary>The continuous service: starts each uploaded training file and, when one finishes, the next one. Sleeps until
/// woken (or half a minute has passed) when there is nothing left.</summary>
public class TrainingUploadJob : BackgroundService
{
    private readonly MaintenanceState moving;
    private readonly IServiceScopeFactory scopes;
    private readonly TrainingUploadSignal signal;
    private readonly IOptions<PortalOptions> options;
    private readonly ILogger<TrainingUploadJob> logger;

    public TrainingUploadJob(MaintenanceState moving, IServiceScopeFactory scopes, TrainingUploadSignal signal,
        IOptions<PortalOptions> options, ILogger<TrainingUploadJob> logger)
    {
        this.moving = moving;
        this.scopes = scopes;
        this.signal = signal;
        this.options = options;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // With the worker switch off the method returns at once and this instance never feeds the
        // recognizer.
        if (!options.Value.RecognitionWorker)
        {
            return;
        }

        await Task.Delay(TimeSpan.FromSeconds(3), stoppingToken); // give the migrations a head start
        var first = true;
        var lastCleanUp = DateTimeOffset.MinValue;
        while (!stoppingToken.IsCancellationRequested)
        {
            if (moving.Active)
            {
                // Checked before a scope is made, so no database work starts while a move is
                // running; it rechecks after the pause.
                await Task.Delay(MaintenanceState.PausedRecheck, stoppingToken); // data is being moved — do not start now
                continue;
            }

            try
            {
                // A fresh scope per round, so the services it hands out last for one pass only and
                // are not held across the wait.
                await using var scope = scopes.CreateAsyncScope();
                var uploads = scope.ServiceProvider.GetRequiredService<TrainingUploads>();
                if (first)
                {
                    // Only on the first pass after start, so uploads left mid-way by an earlier
                    // run are reset once and not on every loop.
                    await uploads.ResetInterruptedAsync(stoppingToken);
                    first = false;
                }

                // Drains the queue: keeps adding until nothing is left to start or shutdown is
                // asked for.
                while (!stoppingToken.IsCancellationRequested && await uploads.AddNextAsync(stoppingToken))
                {
                }

                // old finished uploads and their box — housekeeping now and then
                if (DateTimeOffset.UtcNow - lastCleanUp > TimeSpan.FromHours(1))
                {
                    await uploads.CleanUpAsync(stoppingToken);
                    // Stamped only after cleanup succeeds; if it throws, the next round tries it
                    // again.
                    lastCleanUp = DateTimeOffset.UtcNow;
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                logger.LogError(exception, "Adding uploaded training files failed; it tries again shortly.");
            }

            // Wakes early on a signal, otherwise after 30 seconds, so a missed signal delays work
            // by half a minute at most.
            await signal.WaitAsync(TimeSpan.FromSeconds(30), stoppingToken);
        }
    }
}
