using System.IO;
using System.Text.Json;
using CustomerPortal.Data;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CustomerPortal.Services.Backup;

/// <summary>
/// Restoring a backup that does not live on this server, without going to the server room for it.
///
/// The restore helper does the actual work once the portal has stopped, and leaves the result of
/// it in a file in the restore folder. <see cref="OneClickRestore.ApplyOutcomeAsync"/> picks that
/// file up, copies it into settings where every administrator can read it, makes an audit entry
/// (which the helper could not do while the portal was down), and emails the administrators if it
/// failed.
/// </summary>
public class OneClickRestore
{
    private const string OutcomeKey = "Backup:RestoreResult";
    private const string Purpose = "CustomerPortal.OneClickRestore.v1";

    private readonly AppDbContext db_;
    private readonly DataPaths paths_;
    private readonly BackupSettingsStore settings_;
    private readonly OffsiteBackup backup_;
    private readonly IBackupHost host_;
    private readonly BackupJobs jobs_;
    private readonly AuditLog audit_;
    private readonly BackupMail mail_;
    private readonly IDataProtectionProvider protection_;
    private readonly IServer server_;
    private readonly TimeProvider clock_;
    private readonly IStringLocalizer<SharedResource> L;
    private readonly ILogger<OneClickRestore> logger_;

    public OneClickRestore(AppDbContext db, DataPaths paths, BackupSettingsStore store, OffsiteBackup backup, IBackupHost host, BackupJobs jobs, AuditLog audit, BackupMail mail, IDataProtectionProvider protection, IServer server, TimeProvider clock, IStringLocalizer<SharedResource> L, ILogger<OneClickRestore> logger)
    {
        db_ = db;
        paths_ = paths;
        settings_ = store;
        backup_ = backup;
        host_ = host;
        jobs_ = jobs;
        audit_ = audit;
        mail_ = mail;
        protection_ = protection;
        server_ = server;
        clock_ = clock;
        this.L = L;
        logger_ = logger;
    }

    /// <summary>The folder the restore files are kept in.</summary>
    public string Folder => RestoreFiles.Folder(paths_.DataDirectory);

    /// <summary>
    /// The backups there are to restore from, newest first, with what every destination that
    /// could not be reached said when asked for its list.
    /// </summary>
    public async Task<(List<RestorePoint> Points, Dictionary<string, string> Errors)> PointsAsync(CancellationToken ct = default)
    {
        BackupSettings settings = await settings_.GetAsync(ct);

        List<RestorePoint> points = [];
        Dictionary<string, string> errors = [];

        foreach (IBackupDestination destination in backup_.All.Where(d => d.IsSelected(settings)))
        {
            // A destination that cannot list only adds an entry to errors keyed by its name, so
            // the other destinations are still shown.
            try { points.AddRange((await destination.ListAsync(settings, ct)).Select(b => new RestorePoint(destination.Key, b))); }
            catch (Exception ex) when (ex is BackupDestinationException or IOException)
            {
                errors[destination.Key] = ex.Message;
            }
        }

        // Newest first; the ordinal tie-break on Source gives two backups with the same time a
        // fixed order between page loads.
        return ([.. points.OrderByDescending(p => p.Backup.CreatedUtc).ThenBy(p => p.Source, StringComparer.Ordinal)], errors);
    }

    /// <summary>What the restore helper last recorded, or <c>null</c> if there is no record of one being started.</summary>
    public RestoreProgress? Progress() => RestoreFiles.ReadJson<RestoreProgress>(Path.Combine(Folder, "status.json"));

    /// <summary>
    /// Whether a restore has already been handed over to the restore helper.
    /// </summary>
    public bool HandedOff => File.Exists(Path.Combine(Folder, "job.json")) || File.Exists(Path.Combine(Folder, "status.json"));

    /// <summary>The outcome of the last one-click restore, recorded instead of in the audit log (whose database had the restore taken away from under it).</summary>
    public async Task<RestoreOutcome?> LastOutcomeAsync(CancellationToken ct = default)
    {
        string? json = await settings_.GetValueAsync(OutcomeKey, ct);
        try { return string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<RestoreOutcome>(json); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Downloads the chosen backup and checks it, then hands over to the helper.
    /// </summary>
    /// <returns>What the next page load should say.</returns>
    public async Task<string> PrepareAsync(string source, string name, Guid? userId, string? userName, CancellationToken ct)
    {
        try { return await PrepareCoreAsync(source, name, userId, userName, ct); }
        catch (Exception ex) when (ex is BackupDestinationException or BackupFormatException or IOException)
        {
            // Format errors carry a resource key as their message, so they are looked up here;
            // other errors are shown as they came.
            string message = ex is BackupFormatException f ? L[f.Message].Value : ex.Message;
            audit_.Add("backup.restore_failed", null, "Backup", name, new { source, step = "prepare", error = message, rolledBack = false }, userId, userName);
            // CancellationToken.None, so the failure is still recorded when the request was
            // cancelled; the original error travels on as the inner exception.
            await db_.SaveChangesAsync(CancellationToken.None);
            throw new BackupDestinationException(message, ex);
        }
    }

    private async Task<string> PrepareCoreAsync(string source, string name, Guid? userId, string? userName, CancellationToken ct)
    {
        BackupSettings settings = await settings_.GetAsync(ct);

        // Every check that can refuse runs before the folder is cleaned or a safety copy is made,
        // so a refusal changes nothing on disk.
        if (host_.RestoreUnavailableReason() is { } reason) throw new BackupDestinationException(L[reason], null);

        if (!settings.HasPassword) throw new BackupDestinationException(L["No backup password is set (or it can't be read on this PC). Enter it on Settings > Back-up."], null);

        IBackupDestination destination = backup_.Destination(source) is { } d && d.IsSelected(settings)
            ? d
            : throw new BackupDestinationException(L["That location is not on."], null);

        jobs_.Report(L["Looking for the backup at {0}…", destination.Key]);
        List<RemoteBackup> list = await destination.ListAsync(settings, ct);
        RemoteBackup chosen = list.FirstOrDefault(b => b.Name == name)
            ?? throw new BackupDestinationException(L["The backup {0} is no longer there.", name], null);

        Directory.CreateDirectory(Folder);
        // Removes earlier downloads before the new one arrives, keeping only the newest safety
        // copies.
        CleanUp();

        // A copy of what there is now, for when this turns out to have been a mistake after all.
        jobs_.Report(L["Making a backup of the current state first…"]);
        // The safety copy is made under the same password, so it can be restored the same way if
        // this restore is regretted.
        string safety = await backup_.CreateFileAsync(settings.Password, "prerestore", ct);
        if (backup_.Destination("Local") is { } local && local.IsSelected(settings))
        {
            // Failing to copy the safety copy to the local destination only warns: the copy the
            // backup service created is still kept.
            try { await local.UploadAsync(settings, safety, Path.GetFileName(safety), ct); }
            catch (BackupDestinationException ex) { logger_.LogWarning("The backup before the restore could not be copied to this server's backup folder: {Message}", ex.Message); }
        }

        jobs_.Report(L["Downloading {0}…", chosen.Name]);
        string file = Path.Combine(Folder, chosen.Name);
        // When the chosen backup has the same full path as the safety copy just written, the
        // download is skipped, so the safety copy is not truncated by FileMode.Create before it is
        // checked.
        if (!string.Equals(Path.GetFullPath(file), Path.GetFullPath(safety), StringComparison.OrdinalIgnoreCase))
        {
            await using FileStream target = new(file, FileMode.Create, FileAccess.Write, FileShare.None);
            await destination.DownloadAsync(settings, chosen, target, ct);
        }

        jobs_.Report(L["Decrypting and checking {0}…", chosen.Name]);
        string work = Path.Combine(Folder, "check-" + Guid.NewGuid().ToString("N"));
        BackupCheckResult check;
        try
        {
            await using FileStream source2 = File.OpenRead(file);
            check = await BackupArchive.VerifyAsync(source2, settings.Password, work, ct);
        }
        finally
        {
            // Pooled SQLite connections keep the extracted database file open, and on Windows the
            // recursive delete below would then fail; a failed delete is ignored, so the download
            // still goes on to be checked.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools(); // Windows will not let this folder go while a connection to the database extracted here is open
            try { Directory.Delete(work, recursive: true); } catch (IOException) { }
        }

        if (!check.Ok)
        {
            // A download that fails the check is not kept, so it cannot be handed to the helper
            // later.
            File.Delete(file);
            throw new BackupDestinationException(backup_.Describe(check), null);
        }

        RestoreJob job = new()
        {
            Id = Guid.NewGuid(),
            RequestedUtc = clock_.GetUtcNow(),
            ByUserId = userId,
            ByName = userName,
            Source = destination.Key,
            BackupName = chosen.Name,
            BackupCreatedUtc = chosen.CreatedUtc,
            SafetyName = Path.GetFileName(safety),
            ProtectedPassword = protection_.CreateProtector(Purpose).Protect(settings.Password),
            HealthUrl = HealthUrl(),
        };

        // A result file from an earlier restore would otherwise be applied as if it belonged to
        // this job once the portal starts again.
        File.Delete(Path.Combine(Folder, "result.json")); // left over from the restore before this one, if there was one
        RestoreFiles.WriteJson(Path.Combine(Folder, "job.json"), job);
        audit_.Add("backup.restore_requested", null, "Backup", chosen.Name,
            new { jobId = job.Id, job.Source, job.BackupName, job.BackupCreatedUtc, chosen.Size, job.SafetyName },
            userId, userName);
        // The request is saved before the helper starts, because the helper stops the portal and
        // the database is replaced after that.
        await db_.SaveChangesAsync(ct);

        jobs_.Report(L["Handing over to the restore helper…"]);
        try { await host_.StartRestoreHelperAsync(ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Removing the job file makes HandedOff false again, so the portal does not report a
            // restore that never started; the audit entry saved above stays.
            File.Delete(Path.Combine(Folder, "job.json"));
            throw new BackupDestinationException(L["The restore helper could not be started: {0} Nothing was changed.", ex.Message], ex);
        }

        logger_.LogWarning("One-click restore of {Backup} from {Source} handed over to the restore helper.", chosen.Name, destination.Key);

        return L["Handed over: the portal stops for a moment, restores {0} and starts again.", chosen.Name];
    }

    /// <summary>
    /// Copies the result of a one-click restore into settings where every administrator can read
    /// it, and records that, and whether to tell the administrators by email (done here because
    /// the restore helper could not mail while the portal was down).
    /// </summary>
    /// <returns><c>false</c> if there is nothing to apply.</returns>
    public async Task<bool> ApplyOutcomeAsync(CancellationToken ct = default)
    {
        string file = Path.Combine(Folder, "result.json");
        if (!File.Exists(file)) return false;

        // Rename it away first, so a concurrent request (several pages load at the same time on
        // the first request after a restart) does not write two audit entries for one restore.
        string taken = file + "." + Guid.NewGuid().ToString("N") + ".taken";
        // Only the request whose move succeeds goes on; every other request finds the file gone or
        // fails the move and returns false, so one result gives exactly one settings record, one
        // audit entry and at most one email.
        try { File.Move(file, taken); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }

        RestoreOutcome? outcome = RestoreFiles.ReadJson<RestoreOutcome>(taken);
        // The content has been read, so the renamed file goes at once; an unreadable file is
        // dropped rather than retried on every page load.
        File.Delete(taken);
        if (outcome is null) return false;

        await settings_.SetValueAsync(OutcomeKey, JsonSerializer.Serialize(outcome), ct);

        // There is no user id for this entry, because the restore ran with the portal stopped;
        // ByName in the details names who asked for it.
        audit_.Add(outcome.Ok ? "backup.restore_completed" : "backup.restore_failed", null, "Backup", outcome.BackupName,
            new
            {
                jobId = outcome.JobId,
                outcome.Source,
                outcome.BackupName,
                outcome.BackupCreatedUtc,
                outcome.RequestedUtc,
                outcome.ByName,
                outcome.StartedUtc,
                outcome.FinishedUtc,
                outcome.SafetyName,
                outcome.RolledBack,
                outcome.Error,
            },
            null, "restore");

        if (!outcome.Ok) await mail_.QueueRestoreFailedAsync(outcome, ct);

        await db_.SaveChangesAsync(ct);
        logger_.LogInformation("One-click restore of {Backup} recorded: {Result}.", outcome.BackupName, outcome.Ok ? "succeeded" : outcome.RolledBack ? "failed, put back" : "failed");

        return true;
    }

    /// <summary>The address of this portal's own <c>/health</c>, for the helper to check the restored copy answers on, or <c>null</c> if there is no loopback address to use.</summary>
    public string? HealthUrl()
    {
        IEnumerable<string> addresses = server_.Features.Get<IServerAddressesFeature>()?.Addresses ?? [];
        // OrderBy on a bool puts false first, so http addresses are tried before https, avoiding
        // certificate checks against localhost.
        foreach (string address in addresses.OrderBy(a => a.StartsWith("https", StringComparison.OrdinalIgnoreCase)))
        {
            if (Uri.TryCreate(address.Replace("://+", "://localhost").Replace("://*", "://localhost").Replace("://0.0.0.0", "://localhost").Replace("://[::]", "://localhost"), UriKind.Absolute, out Uri? uri) && uri.IsLoopback)
                return new UriBuilder(uri) { Path = "/health" }.Uri.ToString();
        }

        return null;
    }

    private void CleanUp()
    {
        List<FileInfo> files = new DirectoryInfo(Folder).EnumerateFiles("*.cpbak").ToList();

        // Everything else here is a copy of a backup that people chose themselves and can delete
        // themselves. These are not: each one is a safety copy of the database just before a
        // restore gave it up, so keeping the last few is exactly the point of them.
        string[] keep = [.. files.Where(f => f.Name.Contains("-prerestore", StringComparison.Ordinal)).OrderByDescending(f => f.Name, StringComparer.Ordinal).Take(3).Select(f => f.FullName)];

        foreach (FileInfo f in files.Where(f => !keep.Contains(f.FullName)))
        {
            // A file still in use stays for the next clean-up rather than stopping the restore.
            try { f.Delete(); } catch (IOException) { }
        }
    }
}
