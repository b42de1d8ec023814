using System.Xml.Linq;

namespace CustomerPortal.Services.Backup;

/// <summary>
/// The restore itself, run by the restore helper once the portal has handed over: stops the portal,
/// puts the backup's files over the data folder, leaves the restore note for the portal's next start,
/// starts the portal again and waits for it to answer. When that fails, the copy made just before is
/// put back the same way. Each step is written to status.json, the outcome to result.json.
/// </summary>
public sealed class RestoreHelper(IRestoreMachine machine, TimeProvider clock, TextWriter log)
{
    public async Task<RestoreOutcome> RunAsync(string dataDirectory, RestoreJob job, string password, CancellationToken ct)
    {
        var folder = RestoreFiles.Folder(dataDirectory);
        var started = clock.GetUtcNow();
        var outcome = new RestoreOutcome
        {
            JobId = job.Id,
            StartedUtc = started,
            Source = job.Source,
            BackupName = job.BackupName,
            SafetyName = job.SafetyName,
            ByUserId = job.ByUserId,
            ByName = job.ByName,
            RequestedUtc = job.RequestedUtc,
            BackupCreatedUtc = job.BackupCreatedUtc,
        };

        Step(folder, job, "Stopping the portal…");
        await machine.StopPortalAsync(ct);
        try
        {
            Step(folder, job, "Putting the backup in place…");
            await PutInPlaceAsync(dataDirectory, Path.Combine(folder, job.BackupName), password, job.BackupName, ct);
            Step(folder, job, "Starting the portal again…");
            await machine.StartPortalAsync(ct);
            if (!await machine.WaitHealthyAsync(job.HealthUrl!, ct))
                throw new InvalidOperationException("The restored portal did not answer.");
            outcome = outcome with { Ok = true };
            log.WriteLine($"Restored {job.BackupName}.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.WriteLine($"The restore of {job.BackupName} failed: {ex}");
            var rolledBack = false;
            try
            {
                Step(folder, job, "Putting back the backup made just before…");
                await machine.StopPortalAsync(ct);
                // The data goes back to how it was, so there is no restore for the next start to record.
                File.Delete(Path.Combine(dataDirectory, "restore-done.json"));
                var safety = Path.Combine(folder, job.SafetyName);
                await PutInPlaceAsync(dataDirectory, safety, password, null, ct);
                await machine.StartPortalAsync(ct);
                rolledBack = await machine.WaitHealthyAsync(job.HealthUrl!, ct);
            }
            catch (Exception back) when (back is not OperationCanceledException)
            {
                log.WriteLine($"Putting back {job.SafetyName} failed: {back}");
            }

            outcome = outcome with { Ok = false, Error = ex.Message, RolledBack = rolledBack };
        }

        outcome = outcome with { FinishedUtc = clock.GetUtcNow() };
        RestoreFiles.WriteJson(Path.Combine(folder, "result.json"), outcome);
        File.Delete(Path.Combine(folder, "status.json"));
        return outcome;
    }

    /// <summary>
    /// Unpacks and checks the backup, then replaces the database and copies its files over the data
    /// folder. Keys that travel unprotected are protected for this machine again. With a name, the
    /// restore note (restore-done.json) is written for the portal's next start.
    /// </summary>
    private async Task PutInPlaceAsync(string dataDirectory, string file, string password, string? noteName, CancellationToken ct)
    {
        var work = Path.Combine(RestoreFiles.Folder(dataDirectory), "unpack-" + Guid.NewGuid().ToString("N"));
        try
        {
            BackupCheckResult check;
            await using (var source = File.OpenRead(file))
                check = await BackupArchive.VerifyAsync(source, password, work, ct);
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            if (!check.Ok)
                throw new InvalidDataException(string.Join(" ", check.Problems));

            foreach (var live in new[] { "portal.db-wal", "portal.db-shm" })
                File.Delete(Path.Combine(dataDirectory, live));

            var encryptor = PortableKeys.ThisPcEncryptor();
            foreach (var entry in check.Manifest!.Files)
            {
                var from = Path.Combine(work, entry.Path);
                var to = Path.Combine(dataDirectory, entry.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                if (entry.Path.StartsWith("keys/", StringComparison.Ordinal) && entry.Path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                {
                    var key = XElement.Load(from);
                    (PortableKeys.NeedsProtection(key) ? PortableKeys.Protect(key, encryptor) : key).Save(to);
                }
                else
                {
                    File.Copy(from, to, overwrite: true);
                }
            }

            if (noteName is not null)
            {
                var manifest = check.Manifest;
                RestoreFiles.WriteJson(Path.Combine(dataDirectory, "restore-done.json"), new RestoreMarker(
                    clock.GetUtcNow(), noteName, manifest.Format, manifest.KeysPortable,
                    manifest.Purpose ?? "backup", manifest.MachineName, manifest.CreatedUtc));
            }
        }
        finally
        {
            try { Directory.Delete(work, recursive: true); }
            catch (IOException) { }
        }
    }

    private void Step(string folder, RestoreJob job, string step)
    {
        log.WriteLine(step);
        RestoreFiles.WriteJson(Path.Combine(folder, "status.json"), new RestoreProgress(job.Id, step, clock.GetUtcNow()));
    }
}
