using System.Text.Json;
using CustomerPortal.Services.M365;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Backup;

/// <summary>
/// Keeps the backups in a document library of the portal's SharePoint site (<see cref="BackupSettings.SharePointLibrary"/>),
/// through the portal's own Microsoft 365 connection.
/// </summary>
public class SharePointBackupDestination(
    GraphConnector connector,
    SharePointFiles files,
    MicrosoftSettingsStore microsoft,
    IStringLocalizer<SharedResource> L) : IBackupDestination
{
    public string Key => "SharePoint";

    public bool IsSelected(BackupSettings settings) => settings.UsesSharePoint;

    /// <summary>
    /// Only hourly retention comes from the fixed policy; the daily, weekly and monthly counts are
    /// the owner's settings.
    /// </summary>
    public (int Daily, int Weekly, int Monthly, int Hourly) Retention(BackupSettings settings) =>
        (settings.KeepDaily, settings.KeepWeekly, settings.KeepMonthly, BackupRetentionPolicy.KeepHourly);

    public Task<string> TestAsync(BackupSettings settings, CancellationToken ct) => Wrap(async () =>
    {
        var (connection, drive) = await OpenAsync(settings, ct);
        var count = (await ListAsync(connection, drive, ct)).Count;
        return L["SharePoint: the library {0} can be reached; {1} backup(s) in it.", settings.SharePointLibrary, count].Value;
    });

    public Task UploadAsync(BackupSettings settings, string localFile, string name, CancellationToken ct) => Wrap(async () =>
    {
        var (connection, drive) = await OpenAsync(settings, ct);
        // FileShare.Read lets other readers keep the local file open while it is streamed up; the
        // stream is closed when the lambda ends.
        await using var source = new FileStream(localFile, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan);
        // Backups go to the root of the library, and ListAsync reads only the root's children, so
        // the two must stay at the same level.
        await files.UploadAsync(connection, (drive, "root"), name, source, ct);
        // The value is ignored; it only gives Wrap a result type.
        return true;
    });

    public Task<List<RemoteBackup>> ListAsync(BackupSettings settings, CancellationToken ct) => Wrap(async () =>
    {
        var (connection, drive) = await OpenAsync(settings, ct);
        return await ListAsync(connection, drive, ct);
    });

    public Task DeleteAsync(BackupSettings settings, RemoteBackup backup, CancellationToken ct) => Wrap(async () =>
    {
        var (connection, drive) = await OpenAsync(settings, ct);
        await connection.Graph.DeleteAsync($"drives/{drive}/items/{Uri.EscapeDataString(await IdOfAsync(connection, drive, backup, ct))}", ct);
        return true;
    });

    public Task DownloadAsync(BackupSettings settings, RemoteBackup backup, Stream destination, CancellationToken ct) => Wrap(async () =>
    {
        var (connection, drive) = await OpenAsync(settings, ct);
        await connection.Graph.DownloadAsync($"drives/{drive}/items/{Uri.EscapeDataString(await IdOfAsync(connection, drive, backup, ct))}/content", destination, ct);
        return true;
    });

    /// <summary>
    /// A backup without an id is looked up by its exact name in a fresh listing. When no backup
    /// with that name is left, this throws instead of calling Graph with an empty id.
    /// </summary>
    private async Task<string> IdOfAsync(GraphConnection connection, string drive, RemoteBackup backup, CancellationToken ct) =>
        backup.Id ?? (await ListAsync(connection, drive, ct)).FirstOrDefault(b => b.Name == backup.Name)?.Id
        ?? throw new BackupDestinationException(L["The backup {0} is no longer there.", backup.Name]);

    /// <summary>
    /// Folders and files whose name BackupNames cannot date are left out. A missing size counts as
    /// 0. The list is newest first, from one request for at most 999 children.
    /// </summary>
    private static async Task<List<RemoteBackup>> ListAsync(GraphConnection connection, string drive, CancellationToken ct)
    {
        var children = await connection.Graph.GetAsync($"drives/{drive}/root/children?$select=id,name,size,file&$top=999", ct);
        return children.GetProperty("value").EnumerateArray()
            .Where(item => item.TryGetProperty("file", out _))
            .Select(item => (Name: item.GetProperty("name").GetString() ?? "", Item: item))
            .Select(f => BackupNames.CreatedFrom(f.Name) is { } created
                ? new RemoteBackup(f.Name, created, f.Item.TryGetProperty("size", out var size) ? size.GetInt64() : 0, f.Item.GetProperty("id").GetString())
                : null)
            .OfType<RemoteBackup>()
            .OrderByDescending(b => b.CreatedUtc)
            .ToList();
    }

    /// <summary>The connection and the id of the backup library in the portal's site.</summary>
    private async Task<(GraphConnection Connection, string Drive)> OpenAsync(BackupSettings settings, CancellationToken ct)
    {
        var connection = await connector.ConnectAsync(ct, requireWrite: true);
        var site = await microsoft.GetValueAsync(MicrosoftSettingsStore.SiteIdKey, ct)
            ?? throw new BackupDestinationException(L["The SharePoint site is not known yet. Run the connection check under Settings > Microsoft 365."]);
        var drives = await connection.Graph.GetAsync($"sites/{Uri.EscapeDataString(site)}/drives?$select=id,name", ct);
        // The library name is trimmed and matched ignoring case, so the owner's input needn't
        // match the site's casing.
        var library = settings.SharePointLibrary.Trim();
        var drive = drives.GetProperty("value").EnumerateArray()
            .FirstOrDefault(d => string.Equals(d.GetProperty("name").GetString(), library, StringComparison.OrdinalIgnoreCase));
        return drive.ValueKind == JsonValueKind.Object
            ? (connection, drive.GetProperty("id").GetString()!)
            : throw new BackupDestinationException(L["SharePoint: there is no library \"{0}\" in the portal's site. Create it there, or enter the name of an existing one.", library]);
    }

    /// <summary>
    /// Graph, HTTP and JSON failures become a BackupDestinationException with a message for the
    /// owner. KeyNotFoundException and InvalidOperationException cover a reply without an expected
    /// property or with a wrong value kind. Every other exception, cancellation included, passes
    /// through unchanged.
    /// </summary>
    private async Task<T> Wrap<T>(Func<Task<T>> action)
    {
        try
        {
            return await action();
        }
        catch (GraphNotReadyException e)
        {
            throw new BackupDestinationException(L["SharePoint: {0}", e.Message], e);
        }
        catch (GraphException e)
        {
            throw new BackupDestinationException(L["SharePoint refused: {0}", e.Message], e);
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new BackupDestinationException(L["SharePoint could not be reached: {0}", e.Message], e);
        }
    }
}
