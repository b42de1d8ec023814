using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using CustomerPortal.Data;
using CustomerPortal.Services.Localization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Backup;

/// <summary>
/// Makes an encrypted, self-describing backup file, keeps local copies, and sends the file to
/// every destination the settings choose.
/// </summary>
public class OffsiteBackup
{
    private readonly AppDbContext db;
    private readonly DataPaths paths;
    private readonly BackupSettingsStore store;
    private readonly IEnumerable<IBackupDestination> destinations;
    private readonly AuditLog audit;
    private readonly Notifier notifier;
    private readonly BackupJobs jobs;
    private readonly BackupTuning tuning;
    private readonly LanguageSettings languages;
    private readonly TimeProvider clock;
    private readonly IStringLocalizer<SharedResource> L;
    private readonly ILogger<OffsiteBackup> logger;
    private readonly IServiceProvider services;

    public OffsiteBackup(
        AppDbContext db,
        DataPaths paths,
        BackupSettingsStore store,
        IEnumerable<IBackupDestination> destinations,
        AuditLog audit,
        Notifier notifier,
        BackupJobs jobs,
        BackupTuning tuning,
        LanguageSettings languages,
        TimeProvider clock,
        IStringLocalizer<SharedResource> L,
        ILogger<OffsiteBackup> logger,
        IServiceProvider services)
    {
        this.db = db;
        this.paths = paths;
        this.store = store;
        this.destinations = destinations;
        this.audit = audit;
        this.notifier = notifier;
        this.jobs = jobs;
        this.tuning = tuning;
        this.languages = languages;
        this.clock = clock;
        this.L = L;
        this.logger = logger;
        this.services = services;
    }

    /// <summary>Where newly made backup files are kept.</summary>
    public string OffsiteFolder => Path.Combine(paths.Backups, "offsite");

    /// <summary>
    /// Where moving packages are kept, apart from the ordinary copies.
    /// </summary>
    public string MoveFolder => Path.Combine(paths.Backups, "move");

    /// <summary>The newest moving package, if one is waiting.</summary>
    public FileInfo? MovePackage()
    {
        if (!Directory.Exists(MoveFolder))
            return null;

        return new DirectoryInfo(MoveFolder).EnumerateFiles("*.cpbak")
            .Where(f => BackupNames.IsBackupName(f.Name))
            .OrderByDescending(f => f.Name, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    /// <summary>Deletes any moving package (after it has been placed at the destination).</summary>
    public void DeleteMovePackages()
    {
        if (!Directory.Exists(MoveFolder))
            return;

        foreach (var path in Directory.EnumerateFiles(MoveFolder))
            TryDelete(path);
    }

    /// <summary>
    /// Finds a destination by its key, or null if there is no such one.
    /// </summary>
    public IBackupDestination? Destination(string key) =>
        destinations.FirstOrDefault(d =>
            string.Equals(d.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>Every destination that is compiled into this portal.</summary>
    public IEnumerable<IBackupDestination> All => destinations;

    /// <summary>The portal's version, short form without the build metadata.</summary>
    public static string PortalVersion() =>
        Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            .Split('+')[0]
        ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString()
        ?? "unknown";

    /// <summary>
    /// Makes an encrypted backup file from everything the portal needs, without sending it
    /// anywhere, and returns where it was left.
    ///
    /// <para>
    /// Shared by the daily off-site copy, the moving package and the restore's safety copy,
    /// so that they all contain the same things and read the same way.
    /// </para>
    /// </summary>
    /// <param name="purpose">
    /// Who or what asked for the file, when it is not just the daily backup:
    /// <c>move</c> names a moving package, <c>prerestore</c> a safety copy, and nothing means
    /// the ordinary off-site copy. It ends up in the manifest and in the file name, so the
    /// history shows why a file exists no matter where it was left.
    /// </param>
    public async Task<string> CreateFileAsync(string password, string? purpose = null, CancellationToken ct = default)
    {
        // The purpose picks the folder as well as the name: a moving package never lands among the
        // ordinary copies, so TrimLocalCopies and MovePackage each only ever see their own kind.
        var workFolder = purpose switch
        {
            "move" => MoveFolder,
            "prerestore" => RestoreFiles.Folder(paths.DataDirectory),
            _ => OffsiteFolder
        };

        Directory.CreateDirectory(workFolder);

        var createdUtc = clock.GetUtcNow();
        var fileName = BackupNames.For(Environment.MachineName, createdUtc, purpose);

        // A fresh folder per run, so two runs at once never share or delete each other's snapshot.
        var scratch = Path.Combine(workFolder, "tmp-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratch);

        // The file is written under a temporary name and only renamed once it is complete, so
        // nothing hands out a half-written backup.
        var partialPath = Path.Combine(workFolder, fileName + ".partial");
        // Declared before the try so the finally can clear whatever sources were gathered, even
        // when a later step throws.
        var sources = new List<BackupSource>();
        try
        {
            var snapshotPath = Path.Combine(scratch, "portal.db");
            // The database is copied into a snapshot first; the archive reads that file, not the
            // live database.
            await DatabaseInitializer.BackupAsync(db, snapshotPath);

            (sources, _, var portableFailures) = BackupArchive.WithPortableKeys(
                [new BackupSource("portal.db", snapshotPath, null), .. BackupArchive.CollectDataFiles(paths.DataDirectory)],
                services, logger);

            var manifest = new BackupManifest
            {
                Format = 2,
                PortalVersion = PortalVersion(),
                CreatedUtc = createdUtc,
                MachineName = Environment.MachineName,
                SchemaMigration = (await db.Database.GetAppliedMigrationsAsync(ct)).LastOrDefault(),
                KeysPortable = true,
                Purpose = purpose
            };

            // A key that could not be made portable does not stop the backup; it only leaves a
            // warning in the log.
            if (portableFailures > 0)
                logger.LogWarning(
                    "{Count} encryption key(s) could not be made portable; they are in the backup as they were.",
                    portableFailures);

            await using (var stream = new FileStream(
                partialPath, FileMode.Create, FileAccess.Write, FileShare.None, 80 * 1024))
                await BackupArchive.WriteAsync(stream, password, sources, manifest, tuning.Iterations, ct, 2);

            var filePath = Path.Combine(workFolder, fileName);
            // The rename happens only after the stream is closed, so the final name only ever
            // points at a finished file. With overwrite, a run that ends up with the same name
            // replaces the older file.
            File.Move(partialPath, filePath, overwrite: true);
            return filePath;
        }
        finally
        {
            // Runs on success too: the partial file is gone by then, so TryDelete finds nothing,
            // and the scratch snapshot is never kept.
            BackupArchive.Clear(sources);
            TryDelete(partialPath);
            TryDeleteDirectory(scratch);
        }
    }

    /// <summary>
    /// Makes the off-site backup file (if a password is set) and sends it to every chosen
    /// destination, then applies each destination's retention and records the result.
    /// </summary>
    /// <param name="trigger">schedule, hourly, manual or move.</param>
    /// <param name="userId">Who asked for a manual run, for the audit log.</param>
    public async Task<BackupRunResult> RunAsync(
        string trigger,
        Guid? userId = null,
        string? userName = null,
        CancellationToken ct = default)
    {
        var cultureCode = await languages.DefaultAsync(ct);
        using var _ = CultureScope.Use(cultureCode);
        var timer = Stopwatch.StartNew();
        var settings = await store.GetAsync(ct);
        // Only hourly and move runs give a purpose; schedule and manual runs make the ordinary
        // off-site copy.
        var purpose = trigger switch { "hourly" => "hourly", "move" => "move", _ => null };
        var moving = purpose == "move";

        // A moving package is sent only where settings are configured; without that it is still
        // made, just kept locally.
        var chosen = destinations.Where(d => d.IsSelected(settings) && (!moving || settings.IsConfigured)).ToList();
        var results = new Dictionary<string, string?>();

        string? overall = null;
        string? file = null;
        long size = 0;

        // With no password nothing is made, but overall is still set, so every chosen destination
        // below records this same failure.
        if (!settings.HasPassword)
        {
            overall = L["No backup password is set (or it can't be read on this PC). Enter it on Settings > Back-up."];
        }
        else if (chosen.Count == 0 && !moving)
        {
            overall = L["No destination is chosen for the backup."];
        }
        else
        {
            try
            {
                jobs.Report(moving ? L["Making the moving package…"] : L["Making the backup file…"]);
                file = await CreateFileAsync(settings.Password, purpose, ct);
                size = new FileInfo(file).Length;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "Making the off-site backup file failed.");
                overall = L["The backup file could not be made: {0}", ex.Message];
            }
        }

        // One timestamp for the whole run, so all destinations and the hourly record share the
        // same attempt time.
        var attempted = clock.GetUtcNow();
        foreach (var destination in chosen)
        {
            var attemptTimer = Stopwatch.StartNew();
            var previous = await store.GetStatusAsync(destination.Key, ct);
            // A failure in making the file becomes every destination's failure, so none tries to
            // upload a missing file.
            string? failure = overall;

            if (failure is null)
            {
                try
                {
                    jobs.Report(L["Sending the backup to {0}…", destination.Key]);
                    await destination.UploadAsync(settings, file!, Path.GetFileName(file!), ct);

                    jobs.Report(L["Cleaning up old backups at {0}…", destination.Key]);
                    // Retention runs only after a successful upload, so old backups are never
                    // removed while the new one is missing. A failing cleanup counts as a failed
                    // destination.
                    await ApplyRetentionAsync(destination, settings, ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger.LogError(ex, "The off-site backup to {Destination} failed.", destination.Key);
                    // A BackupDestinationException already carries a message meant for the owner;
                    // other errors are prefixed with the destination key.
                    failure = ex is BackupDestinationException
                        ? ex.Message
                        : L["{0} failed: {1}", destination.Key, ex.Message];
                }
            }

            results[destination.Key] = failure;

            // Failure keeps the previous success fields, so the status still shows the last good
            // backup next to the new error.
            await store.SetStatusAsync(destination.Key, failure is not null
                ? previous with
                {
                    LastAttemptUtc = attempted,
                    LastFailureUtc = attempted,
                    LastError = failure
                }
                : previous with
                {
                    LastAttemptUtc = attempted,
                    LastSuccessUtc = attempted,
                    LastSuccessFile = Path.GetFileName(file!),
                    LastSize = size,
                    LastDurationSeconds = Math.Round(attemptTimer.Elapsed.TotalSeconds, 1),
                    LastError = null
                }, ct);
        }

        // With no destination the run's own error still needs a place in results, or anyFailed
        // would be false and a missing password would look like success. The "-" key is left out
        // of the audit details below.
        if (chosen.Count == 0)
            results["-"] = overall;

        var anyFailed = results.Values.Any(e => e is not null);
        var firstError = results.Values.FirstOrDefault(e => e is not null);

        audit.Add(
            anyFailed ? "backup.failed" : "backup.succeeded",
            null, "Backup",
            file is null ? null : Path.GetFileName(file),
            new
            {
                trigger,
                size,
                Seconds = Math.Round(timer.Elapsed.TotalSeconds, 1),
                Destinations = results.Where(r => r.Key != "-")
                    .ToDictionary(r => r.Key, r => r.Value ?? "ok"),
                error = firstError
            },
            userId, userName ?? (trigger is "schedule" or "hourly" ? "system" : null));

        if (moving && file is not null)
            audit.Add(
                "move.package_created", null, "Backup", Path.GetFileName(file),
                new
                {
                    size,
                    Destinations = results.Where(r => r.Key != "-")
                        .ToDictionary(r => r.Key, r => r.Value ?? "ok")
                },
                userId, userName ?? (trigger is "schedule" or "hourly" ? "system" : null));

        // The alert is queued at most once per outage, and cleared once a backup succeeds
        // again. A moving package without any destination is left out.
        if (chosen.Count > 0 || !moving)
        {
            // The flag is stored, not kept in memory, so one alert per outage holds across runs
            // and restarts. For example, three failing nights queue one alert, and the first good
            // night after them queues one "working again" notice.
            var alreadyAlerted = await store.GetValueAsync("Backup:FailureNotified", ct) == "true";

            if (anyFailed && !alreadyAlerted)
            {
                await notifier.QueueBackupStatusAsync(failing: true, detail: firstError, ct);
                await store.SetValueAsync("Backup:FailureNotified", "true", ct);
            }
            else if (!anyFailed && alreadyAlerted)
            {
                await notifier.QueueBackupStatusAsync(failing: false, detail: null, ct);
                await store.SetValueAsync("Backup:FailureNotified", null, ct);
            }
        }

        // The audit entries and status changes above are saved together here.
        await db.SaveChangesAsync(ct);

        if (file is not null)
        {
            // A moving package waits for its copy, so keeping extra ones around would not help:
            // only the newest is kept. The ordinary copies are trimmed to their local limit.
            if (moving)
                KeepNewestMovePackage(file);
            else
                TrimLocalCopies();
        }

        // A successful run records what the files contain, so the next check has something to
        // compare against; a failed one leaves the record alone. The hourly capture also
        // records its own outcome.
        var state = BackupRunState.Read(paths);
        // Only a fully successful run moves the fingerprint forward; otherwise the next check
        // still compares against the last good state.
        if (!anyFailed && file is not null)
            state = state with
            {
                Fingerprint = BackupRunState.FingerprintOf(paths.DataDirectory),
                FingerprintUtc = clock.GetUtcNow()
            };
        if (trigger == "hourly")
            state = state with
            {
                LastHourlyUtc = attempted,
                LastHourlyOk = !anyFailed,
                LastHourlyFile = file is null ? null : Path.GetFileName(file),
                LastHourlyError = firstError
            };
        state.Write(paths);

        logger.LogInformation(
            "Off-site backup {Result}: {File}, {Size} bytes, {Seconds:0.0} s.",
            anyFailed ? "failed" : "succeeded", file, size, timer.Elapsed.TotalSeconds);

        return new BackupRunResult(
            !anyFailed,
            file is null ? null : Path.GetFileName(file),
            size,
            results,
            firstError);
    }

    /// <summary>
    /// Names are compared ignoring case so the path just made is never deleted because of a
    /// difference in letter case.
    /// </summary>
    private void KeepNewestMovePackage(string newest)
    {
        // There is only ever supposed to be one, so this guards against an old one.
        foreach (var path in Directory.EnumerateFiles(MoveFolder)
                     .Where(f => !string.Equals(f, newest, StringComparison.OrdinalIgnoreCase)))
            TryDelete(path);
    }

    private async Task ApplyRetentionAsync(
        IBackupDestination destination, BackupSettings settings, CancellationToken ct)
    {
        var remote = await destination.ListAsync(settings, ct);
        var (daily, weekly, monthly, yearly) = destination.Retention(settings);

        // Each old file is deleted on its own; an error part-way leaves the rest for the next run
        // and marks this destination failed.
        foreach (var old in BackupRetentionPolicy.ToDelete(remote, daily, weekly, monthly, yearly))
        {
            await destination.DeleteAsync(settings, old, ct);
            logger.LogInformation("Removed old backup {Name} from {Destination}.", old.Name, destination.Key);
        }
    }

    private void TrimLocalCopies()
    {
        // The names sort by their time, so a descending order puts the newest first. With
        // KeepLocal 3 and five files, the two oldest are deleted.
        var names = Directory.EnumerateFiles(OffsiteFolder, "*.cpbak")
            .Where(f => BackupNames.IsBackupName(Path.GetFileName(f)))
            .OrderDescending()
            .ToList();

        foreach (var old in names.Skip(tuning.KeepLocal))
            TryDelete(old);
    }

    /// <summary>
    /// Downloads the newest backup of a destination, opens it (decrypts and authenticates
    /// it) and reports what is in it, so that the owner can see that a restore can work
    /// before it is needed.
    ///
    /// <para>
    /// Nothing restored here is kept: the data directory is not touched, and the copies made
    /// in between are deleted again. What is recorded is the outcome, with the time it was
    /// made.
    /// </para>
    /// </summary>
    public async Task<BackupRestoreTest> TestRestoreAsync(
        string destinationKey, Guid? userId = null, string? userName = null, CancellationToken ct = default)
    {
        var cultureCode = await languages.DefaultAsync(ct);
        using var _ = CultureScope.Use(cultureCode);

        var settings = await store.GetAsync(ct);
        var destination = Destination(destinationKey)
            ?? throw new ArgumentException("Unknown destination.", nameof(destinationKey));

        var work = Path.Combine(OffsiteFolder, "restore-test-" + Guid.NewGuid().ToString("N"));
        string? name = null;
        BackupRestoreTest result;

        try
        {
            if (!settings.HasPassword)
                throw new BackupDestinationException(
                    L["No backup password is set (or it can't be read on this PC). Enter it on Settings > Back-up."]);

            jobs.Report(L["Looking for the newest backup at {0}…", destination.Key]);

            var remote = await destination.ListAsync(settings, ct);
            // The first entry listed is taken as the newest, so this depends on ListAsync
            // returning the newest first.
            var newest = remote.FirstOrDefault()
                ?? throw new BackupDestinationException(
                    L["There is no backup at {0} yet.", destination.Key]);
            name = newest.Name;

            // The work folder sits under OffsiteFolder but its name has no .cpbak ending, so
            // TrimLocalCopies never sees it.
            Directory.CreateDirectory(work);
            var downloaded = Path.Combine(work, newest.Name);

            jobs.Report(L["Downloading {0}…", newest.Name]);
            await using (var target = new FileStream(
                downloaded, FileMode.Create, FileAccess.Write, FileShare.None))
                await destination.DownloadAsync(settings, newest, target, ct);

            jobs.Report(L["Decrypting and checking {0}…", newest.Name]);

            BackupCheckResult check;
            await using (var source = File.OpenRead(downloaded))
                check = await BackupArchive.VerifyAsync(
                    source, settings.Password, unpackTo: work, ct);

            result = new BackupRestoreTest(
                clock.GetUtcNow(), destination.Key, name, check.Ok, Describe(check));
        }
        catch (Exception ex) when (ex is BackupDestinationException or BackupFormatException or IOException)
        {
            // A failing test is an outcome, not a crash: it is recorded like any other, so
            // that "tested now, and it failed" is visible rather than "never tested".
            result = new BackupRestoreTest(
                clock.GetUtcNow(), destination.Key, name, Ok: false,
                Summary: ex is BackupFormatException
                    ? L[ex.Message]
                    : ex.Message);
        }
        finally
        {
            // The pool keeps the file's handle open for a while; the work folder has to go.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            // Without clearing the pools first, the unpacked database file can stay locked and the
            // folder delete would fail quietly.
            TryDeleteDirectory(work);
        }

        // Only the latest outcome is kept; each test replaces the previous one.
        await store.SetValueAsync(
            "Backup:RestoreTest", JsonSerializer.Serialize(result), ct);

        audit.Add(
            "backup.restore_tested", null, "Backup", name,
            new { Destination = destination.Key, result.Ok, Summary = result.Summary },
            userId, userName);
        await db.SaveChangesAsync(ct);

        return result;
    }

    /// <summary>What the check found, in one short sentence.</summary>
    public string Describe(BackupCheckResult check)
    {
        // With no problems listed, the integrity check text explains the failure, or "?" when
        // there is none.
        if (!check.Ok)
            return L["The backup did NOT pass the check: {0}",
                string.Join(" ", check.Problems.Count > 0 ? check.Problems : [check.IntegrityCheck ?? "?"])];

        // A passing check always carries a manifest, so it is read without a null check here.
        var manifest = check.Manifest!;
        var counts = string.Join(", ", check.TableCounts.Select(c => $"{c.Key} {c.Value}"));

        return L["The backup is complete and readable: {0} files with matching checksums, database integrity ok ({1}). Made on {2} by portal version {3}.",
            manifest.Files.Count, counts, manifest.MachineName, manifest.PortalVersion];
    }

    /// <summary>
    /// Clean-up failures are swallowed so a locked or read-only file never turns a finished backup
    /// into a failed one.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
