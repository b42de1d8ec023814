using CustomerPortal.Services.Backup;
using CustomerPortal.Services.Expiry;
using CustomerPortal.Services.M365;

namespace CustomerPortal.Services;

/// <summary>
///     Runs the nightly backup and the nightly retention clean-up.
///     Keeps the audit log, the e-mail queue and the upload sessions down to the
///     configured retention periods.
/// </summary>
public class RetentionService : BackgroundService
{
    /// <summary>Start the clean-up at two in the night.</summary>
    public const int NightlyHour = 2;

    private readonly MaintenanceState _maintenance;
    private readonly IServiceScopeFactory _scopes;
    private readonly TimeProvider _clock;
    private readonly ILogger<RetentionService> _logger;

    public RetentionService(
        MaintenanceState moving,
        IServiceScopeFactory scopes,
        TimeProvider clock,
        ILogger<RetentionService> logger)
    {
        _maintenance = moving;
        _scopes = scopes;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    ///     How long to wait until the next clean-up.
    /// </summary>
    public static TimeSpan UntilNextRun(DateTimeOffset localNow)
    {
        // Two in the night on the same calendar date, keeping the caller's offset. At 01:30 this
        // gives 30 minutes; at 02:00 or later it moves to the next day.
        var next = new DateTimeOffset(localNow.Date.AddHours(NightlyHour), localNow.Offset);
        // Equal counts as passed, so a run that wakes exactly at two waits a full day instead of
        // zero and does not repeat at once.
        if (next <= localNow)
        {
            next = next.AddDays(1);
        }

        return next - localNow;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Give the web server time to finish starting.
        await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // One scope per night, so scoped services such as the database context are fresh
                // for each run and disposed afterwards.
                await using var scope = _scopes.CreateAsyncScope();
                await scope.ServiceProvider.GetRequiredService<NightlyBackup>()
                    .RunAsync(stoppingToken);

                // The backup still runs during maintenance; only the purge and the checks wait for
                // a night when maintenance is off.
                if (!_maintenance.Active)
                {
                    await PurgeAndCheckAsync(scope.ServiceProvider, stoppingToken);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "The daily backup or clean-up failed.");
            }

            // The delay runs on the injected clock, so a test clock can advance it without real
            // waiting.
            await Task.Delay(UntilNextRun(_clock.GetLocalNow()), _clock, stoppingToken);
        }
    }

    private async Task PurgeAndCheckAsync(IServiceProvider services, CancellationToken stoppingToken)
    {
        // The returned counts are only logged when something was removed, keeping quiet nights out
        // of the log.
        var result = await services.GetRequiredService<Retention>().PurgeAsync(false, stoppingToken);
        if (result.AuditEvents + result.Emails + result.UploadSessions > 0)
        {
            _logger.LogInformation(
                "Clean-up removed {Audit} audit events, {Emails} emails and {Sessions} upload sessions.",
                result.AuditEvents, result.Emails, result.UploadSessions);
        }

        // One failing integration check should not stop the other daily work.
        try
        {
            await services.GetRequiredService<IntegrationHealth>().RunAsync(stoppingToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "The daily integration health check failed.");
        }

        try
        {
            await services.GetRequiredService<ExpiryWatch>().RunAsync(stoppingToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "The daily check of the expiry dates failed.");
        }

        // The signing certificate's expiry and its USB token are warned about here: the expiry
        // watch leaves that certificate's mail to this check.
        try
        {
            await services.GetRequiredService<Signing.SigningCertificateWatch>().RunAsync(stoppingToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "The daily check of the signing certificate failed.");
        }
    }
}
