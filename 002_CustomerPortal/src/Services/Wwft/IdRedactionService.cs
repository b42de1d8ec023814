using CustomerPortal.Services.Backup;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// Blacks out the BSN on every uploaded ID picture that still shows one, on the copy we
/// keep (UAVG art. 5.1.c; the level-(i) statement in PRIVACY.md §9).
/// </summary>
///
/// <remarks>
/// <para>
/// Beside <c>DocumentTilingService</c>, and the same shape for the same reason:
/// tesseract reads a whole page in a moment, and reading it from the upload
/// (<c>IdReader</c>) would hold the member's request open that long on a phone over
/// mobile data, with a second process tied to the member rather than to us. The result
/// is recorded where the upload is, and this finds the jobs waiting and does the work.
/// </para>
///
/// <para>
/// A picture is cut into tiles <i>before</i> it is blacked out, so the tile that holds
/// the number would hold the number too afterwards; this redacts the whole-picture
/// tile, which the member and the office both read, and replaces the rest. See
/// <c>IdRedaction</c> for the detail, and <c>.claude/task-idtextredaction.md</c> for why
/// a second detection was not built for the tiles.
/// </para>
///
/// <para>
/// It waits out maintenance on restore (gate four): redacting writes a rendering, which
/// is a write against the data a restore is about to overwrite.
/// </para>
/// </remarks>
public class IdRedactionService : BackgroundService
{
    /// <summary>How often it looks again for pictures that still need hiding.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromHours(1);

    private readonly MaintenanceState moving;
    private readonly IServiceScopeFactory scopes;
    private readonly IOptions<PortalOptions> options;
    private readonly ILogger<IdRedactionService> logger;

    public IdRedactionService(
        MaintenanceState moving,
        IServiceScopeFactory scopes,
        IOptions<PortalOptions> options,
        ILogger<IdRedactionService> logger)
    {
        this.moving = moving;
        this.scopes = scopes;
        this.options = options;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // When the recognition worker is off, the service ends here and no pass runs for the life
        // of the process.
        if (!options.Value.RecognitionWorker)
            return; // nothing that will ever find a number.

        // The first pass waits two minutes after start; a shutdown during this wait ends the
        // method through the cancellation exception.
        await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            // Maintenance is checked before every pass and rechecked at the shorter PausedRecheck
            // interval, so a pass starts soon after a restore ends instead of an hour later.
            if (moving.Active)
            {
                await Task.Delay(MaintenanceState.PausedRecheck, stoppingToken);
                continue;
            }

            // The filter below lets cancellation escape, so a shutdown is not logged as a failed
            // pass.
            try
            {
                // A fresh scope per pass keeps scoped services from outliving one batch.
                await using var scope = scopes.CreateAsyncScope();
                // At most 20 pictures per pass; any beyond that wait for the next hourly pass.
                int done = await scope.ServiceProvider.GetRequiredService<IdRedaction>()
                    .RunPendingAsync(20, stoppingToken);
                if (done > 0)
                    logger.LogInformation(
                        "Checked {Count} ID document(s) for a BSN.",
                        done);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The upload already stands as it was ingested; the next pass tries again.
                logger.LogError(ex, "Blacking out BSNs on ID documents failed; it tries again later.");
            }

            // Reached after both a successful and a failed pass, so a failure is retried only
            // after the full hour.
            await Task.Delay(Every, stoppingToken);
        }
    }
}
