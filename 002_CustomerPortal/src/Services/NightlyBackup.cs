namespace CustomerPortal.Services;

using CustomerPortal.Data;

/// <summary>
/// The nightly backup: a database snapshot and a copy of the Data Protection keyring, both into
/// a dated folder, with the newest 14 kept.
/// </summary>
public class NightlyBackup(AppDbContext db, DataPaths paths, TimeProvider clock, ILogger<NightlyBackup> logger)
{
    public const int Keep = 14;

    /// <summary>Writes tonight's dated backup and prunes the old ones. Returns the folder path.</summary>
    public async Task<string> RunAsync(CancellationToken ct = default)
    {
        // Local date, one folder per day: a second run on the same day writes into the same folder
        // and overwrites it.
        var folder = Path.Combine(paths.Backups, "daily-" + clock.GetLocalNow().ToString("yyyyMMdd"));
        Directory.CreateDirectory(folder);

        // The snapshot is written before the keys are copied, so a failure here leaves a dated
        // folder with no keyring copy.
        await DatabaseInitializer.BackupAsync(db, Path.Combine(folder, "portal.db"));

        var keys = Path.Combine(paths.DataDirectory, "keys");
        // With no keyring folder the backup holds the database alone.
        if (Directory.Exists(keys))
        {
            var destination = Directory.CreateDirectory(Path.Combine(folder, "keys")).FullName;
            foreach (var file in Directory.EnumerateFiles(keys, "*.xml"))
                File.Copy(file, Path.Combine(destination, Path.GetFileName(file)), overwrite: true);
        }

        // dated names sort by date; newest first, drop everything past the newest Keep
        var stale = Directory.EnumerateDirectories(paths.Backups, "daily-*").OrderDescending().Skip(Keep);
        foreach (var old in stale)
            Directory.Delete(old, recursive: true);

        logger.LogInformation("Nightly backup written to {Folder}", folder);
        return folder;
    }
}
