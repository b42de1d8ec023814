using CustomerPortal.Services.Backup;

namespace CustomerPortal.Services.SecurityAlerts;

/// <summary>
/// Scans the audit log once a minute for security alerts.
/// </summary>
/// <remarks>
/// <para>
/// The scan itself is handed to <see cref="SecurityAlerts"/>. This host's only job is the timing: once a minute,
/// and not while maintenance is active. A missed minute is caught by the next one.
/// </para>
/// <para>
/// A thrown scan (a database that is momentarily unreachable, say) is logged and survived.
/// </para>
/// </remarks>
public class SecurityAlertWatcher : BackgroundService
{
    private readonly MaintenanceState _moving;
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<SecurityAlertWatcher> _logger;

    /// <param name="moving">The flag that is raised while maintenance is in progress.</param>
    /// <param name="scopes">To get the scan, which is database-backed.</param>
    /// <param name="logger">Receives any failure of the scan.</param>
    public SecurityAlertWatcher(MaintenanceState moving, IServiceScopeFactory scopes, ILogger<SecurityAlertWatcher> logger)
    {
        _moving = moving;
        _scopes = scopes;
        _logger = logger;
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The first tick comes a minute after start, not at once, and ticks missed while a scan
        // runs are not queued up, so scans never overlap.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));

        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            // Not while maintenance is in progress: the database may be unavailable or being replaced.
            if (_moving.Active)
            {
                continue;
            }

            try
            {
                // A fresh scope per scan gives each one its own database context, since this host
                // is a singleton and outlives any scoped service.
                await using var scope = _scopes.CreateAsyncScope();

                var alerts = scope.ServiceProvider.GetRequiredService<SecurityAlerts>();

                await alerts.ProcessAuditAsync(stoppingToken);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _logger.LogError(e, "Checking the audit log for security alerts failed.");
            }
        }
    }
}
