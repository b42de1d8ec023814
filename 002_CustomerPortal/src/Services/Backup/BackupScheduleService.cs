namespace CustomerPortal.Services.Backup;

/// <summary>
/// Starts the off-site backup once a day when its time has come, or an hourly one within its window, as long as
/// nothing else is running.
/// </summary>
/// <remarks>
/// It only asks <see cref="BackupJobs"/> to run the same job a person could from the page, so there is exactly one
/// way a backup happens.
/// </remarks>
public class BackupScheduleService(
    IServiceScopeFactory scopes,
    BackupJobs jobs,
    DataPaths paths,
    TimeProvider clock,
    ILogger<BackupScheduleService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Give the server a few minutes to come up before checking.
        await Task.Delay(TimeSpan.FromMinutes(3), clock, stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await ApplyRestoreOutcomeAsync(stoppingToken);
                await RemindAboutPasswordAsync(stoppingToken);
                // A daily run already covers every change, so an hourly one only runs when the day did not.
                if (!await RunIfDueAsync(stoppingToken))
                {
                    await RunHourlyIfDueAsync(stoppingToken);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "The off-site backup schedule check failed.");
            }

            await Task.Delay(TimeSpan.FromMinutes(1), clock, stoppingToken);
        }
    }

    /// <summary>
    /// Lets <see cref="OneClickRestore"/> apply whatever outcome a prepared restore left behind.
    /// </summary>
    public async Task ApplyRestoreOutcomeAsync(CancellationToken ct)
    {
        await using var scope = scopes.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<OneClickRestore>().ApplyOutcomeAsync(ct);
    }

    /// <summary>
    /// Sends the reminder about the encryption password, if one is due.
    /// </summary>
    public async Task RemindAboutPasswordAsync(CancellationToken ct)
    {
        await using var scope = scopes.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<BackupPasswordReveal>().RemindIfDueAsync(ct);
    }

    /// <summary>
    /// Runs today's backup if it is due and nothing else is running; the answer says whether it did.
    /// </summary>
    public async Task<bool> RunIfDueAsync(CancellationToken ct)
    {
        await using var scope = scopes.CreateAsyncScope();
        var store = scope.ServiceProvider.GetRequiredService<BackupSettingsStore>();
        var settings = await store.GetAsync(ct);
        if (!settings.Enabled)
        {
            return false;
        }

        var now = clock.GetLocalNow();
        var lastKey = await store.GetValueAsync("Backup:LastScheduledRun", ct);
        // A missing or unreadable mark counts as no earlier run, so the first check after enabling
        // can start a backup straight away.
        var last = DateOnly.TryParseExact(lastKey, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d : (DateOnly?)null;

        if (!BackupSchedule.IsDue(now, settings.RunAt, last) || !jobs.TryStart(BackupJobKind.Backup, null, null, trigger: "schedule"))
        {
            return false;
        }

        // The day mark is written only after TryStart succeeded, so a day blocked by a running job
        // is tried again on the next pass. It records the local date, matching the local time
        // IsDue is given.
        await store.SetValueAsync("Backup:LastScheduledRun", DateOnly.FromDateTime(now.DateTime).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), ct);
        // SaveChangesAsync is called on this scope's context, because SetValueAsync leaves the
        // change pending there.
        await scope.ServiceProvider.GetRequiredService<CustomerPortal.Data.AppDbContext>().SaveChangesAsync(ct);

        // Waiting for the job means the hourly check after it sees the fingerprint this backup
        // left behind.
        await jobs.Current;
        return true;
    }

    /// <summary>
    /// Runs the hourly backup if its slot is due and there is something to copy, and says what it did.
    /// </summary>
    /// <remarks>
    /// It is skipped when the data folder's fingerprint has not moved since the last run: a folder is usually quiet,
    /// and letting it through copies the same data again and again. Writing the slot mark even then is what stops
    /// the same hour coming round again.
    /// </remarks>
    public async Task<string?> RunHourlyIfDueAsync(CancellationToken ct)
    {
        await using var scope = scopes.CreateAsyncScope();
        var store = scope.ServiceProvider.GetRequiredService<BackupSettingsStore>();
        var settings = await store.GetAsync(ct);

        if (!settings.Enabled || !settings.HourlyEnabled || !settings.IsConfigured)
        {
            return null;
        }

        var now = clock.GetLocalNow();
        var slot = BackupSchedule.HourlySlot(now, settings.HourlyFrom, settings.HourlyUntil);
        if (slot is not { } fires)
        {
            return null;
        }

        var key = BackupSchedule.SlotKey(fires);
        var state = BackupRunState.Read(paths);
        // A slot already marked, or any running job, ends the check without writing, so the same
        // slot is tried again next minute until the job is done.
        if (state.LastHourlySlot == key || jobs.State.Running)
        {
            return null;
        }

        var fingerprint = state.Fingerprint;
        // A null fingerprint means no backup has recorded one yet, so the first hourly slot always
        // runs.
        if (fingerprint is not null && fingerprint == BackupRunState.FingerprintOf(paths.DataDirectory))
        {
            (state with { LastHourlySlot = key, LastSkippedUtc = clock.GetUtcNow() }).Write(paths);
            logger.LogInformation("Hourly off-site backup skipped: nothing changed since the last backup.");
            return "skipped";
        }

        if (!jobs.TryStart(BackupJobKind.Backup, null, null, trigger: "hourly"))
        {
            return null;
        }

        await jobs.Current;
        (BackupRunState.Read(paths) with { LastHourlySlot = key }).Write(paths);
        return "started";
    }
}
