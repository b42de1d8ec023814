using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Backup;

/// <summary>
/// Keeps the backups in a folder on an SFTP server, signing in with a password or a private key, and
/// only to a server whose host key fingerprint was confirmed on the Back-up page.
/// </summary>
public class SftpBackupDestination(ISftpConnector connector, IStringLocalizer<SharedResource> L) : IBackupDestination
{
    public string Key => "Sftp";

    public bool IsSelected(BackupSettings settings) => settings.UsesSftp;

    public (int Daily, int Weekly, int Monthly, int Hourly) Retention(BackupSettings settings) =>
        (settings.KeepDaily, settings.KeepWeekly, settings.KeepMonthly, BackupRetentionPolicy.KeepHourly);

    public async Task<string> TestAsync(BackupSettings settings, CancellationToken ct)
    {
        await using var session = await ConnectAsync(settings, ct);
        var folder = Folder(settings);
        await session.EnsureDirectoryAsync(folder, ct);
        // A throwaway file proves the folder can be written to, not only that it is there.
        var temporary = Combine(folder, $"portal-write-test-{Guid.NewGuid():N}.tmp");
        using (var content = new MemoryStream("portal backup write test"u8.ToArray()))
            await session.UploadAsync(content, temporary, ct);
        // The test file is gone before the count, which covers only names that read as backups.
        await session.DeleteAsync(temporary, ct);
        var count = (await ListAsync(session, folder, ct)).Count;
        return L["SFTP: the folder {0} on {1} can be written to; {2} backup(s) in it.", folder, settings.SftpHost!, count].Value;
    }

    public async Task UploadAsync(BackupSettings settings, string localFile, string name, CancellationToken ct)
    {
        await using var session = await ConnectAsync(settings, ct);
        var folder = Folder(settings);
        await session.EnsureDirectoryAsync(folder, ct);
        // Written under a name the listing doesn't take, then renamed, so a broken upload never
        // stands where a backup is expected.
        var partial = Combine(folder, name + ".partial");
        await using (var source = new FileStream(localFile, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan))
            await session.UploadAsync(source, partial, ct);
        var final = Combine(folder, name);
        // An older backup of the same name is deleted first, so the rename does not rely on the
        // server replacing an existing file.
        if ((await session.ListAsync(folder, ct)).Any(e => e.Name == name))
            await session.DeleteAsync(final, ct);
        await session.RenameAsync(partial, final, ct);
    }

    public async Task<List<RemoteBackup>> ListAsync(BackupSettings settings, CancellationToken ct)
    {
        await using var session = await ConnectAsync(settings, ct);
        var folder = Folder(settings);
        await session.EnsureDirectoryAsync(folder, ct);
        return await ListAsync(session, folder, ct);
    }

    public async Task DeleteAsync(BackupSettings settings, RemoteBackup backup, CancellationToken ct)
    {
        await using var session = await ConnectAsync(settings, ct);
        await session.DeleteAsync(PathOf(settings, backup.Name), ct);
    }

    public async Task DownloadAsync(BackupSettings settings, RemoteBackup backup, Stream destination, CancellationToken ct)
    {
        await using var session = await ConnectAsync(settings, ct);
        await session.DownloadAsync(PathOf(settings, backup.Name), destination, ct);
    }

    private static async Task<List<RemoteBackup>> ListAsync(ISftpSession session, string folder, CancellationToken ct) =>
        (await session.ListAsync(folder, ct))
            .Where(e => e.IsFile)
            .Select(e => BackupNames.CreatedFrom(e.Name) is { } created ? new RemoteBackup(e.Name, created, e.Size) : null)
            .OfType<RemoteBackup>()
            .OrderByDescending(b => b.CreatedUtc)
            .ToList();

    private async Task<ISftpSession> ConnectAsync(BackupSettings settings, CancellationToken ct)
    {
        if (!settings.SftpComplete)
            throw new BackupDestinationException(L["Enter the SFTP server, the user name and a password or private key."]);
        // Connecting is refused until a fingerprint is stored, so a session never starts against
        // an unconfirmed host key.
        var fingerprint = SftpHostKeyFingerprints.Normalize(settings.SftpHostKeyFingerprint)
            ?? throw new BackupDestinationException(L["The SFTP server's fingerprint is not confirmed yet. Select \"Save and test\" to read it."]);
        var (host, port) = SftpHosts.Clean(settings.SftpHost, settings.SftpPort);
        // SftpComplete was checked above, so the user name is present here.
        return await connector.ConnectAsync(new SftpTarget(host, port, settings.SftpUserName!.Trim(),
            settings.SftpPassword, settings.SftpPrivateKey, settings.SftpPrivateKeyPassphrase, fingerprint), ct);
    }

    /// <summary>
    /// Trailing slashes are dropped: "backups/" becomes "backups".
    /// </summary>
    private static string Folder(BackupSettings settings) => settings.SftpFolder.Trim().TrimEnd('/');

    /// <summary>
    /// An empty folder gives the bare name.
    /// </summary>
    private static string Combine(string folder, string name) => folder.Length == 0 ? name : folder + "/" + name;

    private string PathOf(BackupSettings settings, string name) =>
        BackupNames.IsBackupName(name)
            ? Combine(Folder(settings), name)
            : throw new BackupDestinationException(L["That is not a backup of the portal."]);
}
