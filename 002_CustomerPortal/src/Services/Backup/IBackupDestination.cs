namespace CustomerPortal.Services.Backup;

/// <summary>
/// One place backups are sent to (this server's folder, SharePoint, SFTP): sending, listing,
/// fetching and deleting the backup files there.
/// </summary>
public interface IBackupDestination
{
    /// <summary>The name the settings, the status and the page use for this place.</summary>
    string Key { get; }

    bool IsSelected(BackupSettings settings);

    /// <summary>How many backups this place keeps: daily, weekly, monthly and hourly.</summary>
    (int Daily, int Weekly, int Monthly, int Hourly) Retention(BackupSettings settings);

    /// <summary>Checks the place can be reached and written to, and says what was found.</summary>
    Task<string> TestAsync(BackupSettings settings, CancellationToken ct);

    Task UploadAsync(BackupSettings settings, string localFile, string name, CancellationToken ct);

    /// <summary>The backups kept there, newest first.</summary>
    Task<List<RemoteBackup>> ListAsync(BackupSettings settings, CancellationToken ct);

    Task DeleteAsync(BackupSettings settings, RemoteBackup backup, CancellationToken ct);

    Task DownloadAsync(BackupSettings settings, RemoteBackup backup, Stream destination, CancellationToken ct);
}
