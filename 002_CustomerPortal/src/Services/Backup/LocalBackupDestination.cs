using System.Globalization;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.Backup;

/// <summary>A drive as the host's fixed-disk probe reports it.</summary>
public sealed record LocalDrive(string Root, long FreeBytes, long TotalBytes);

/// <summary>
/// Keeps the backups in a folder on this server.
/// </summary>
public class LocalBackupDestination : IBackupDestination
{
    private readonly IBackupHost _host;
    private readonly DataPaths _paths;
    private readonly IStringLocalizer<SharedResource> L;

    /// <summary>The folder right under a drive root when the portal picks one itself.</summary>
    public const string FolderName = "CustomerPortal-backups";

    public LocalBackupDestination(IBackupHost host, DataPaths paths, IStringLocalizer<SharedResource> L)
    {
        _host = host;
        _paths = paths;
        this.L = L;
    }

    public string Key => "Local";

    public bool IsSelected(BackupSettings settings) => settings.UsesLocal;

    /// <summary>
    /// Weekly and monthly are fixed at zero here: this folder keeps only the daily and hourly
    /// counts.
    /// </summary>
    public (int Daily, int Weekly, int Monthly, int Hourly) Retention(BackupSettings settings) =>
        (settings.LocalKeepDaily, 0, 0, settings.LocalKeepHourly);

    /// <summary>
    /// The chosen folder, or the portal's default when it's left empty.
    /// </summary>
    public string FolderFor(BackupSettings settings) =>
        !string.IsNullOrWhiteSpace(settings.LocalFolder)
            ? settings.LocalFolder.Trim()
            : DefaultFolder(_host.FixedDrives(), _paths.DataDirectory);

    /// <summary>
    /// The folder <see cref="FolderFor"/> uses when nothing is entered: a folder on the drive
    /// with the most free space that is not the drive the data is on. Without such a drive it is
    /// a folder next to the data folder, or on the data drive's root when the data folder has no
    /// parent.
    /// </summary>
    public static string DefaultFolder(IEnumerable<LocalDrive> drives, string dataDirectory)
    {
        // Both sides go through GetFullPath so a relative data folder and a drive root compare on
        // equal terms.
        var data = Path.GetFullPath(dataDirectory);
        drives = drives.ToList();
        // The data's drive is the reported root holding the data folder with the longest path, so
        // a mounted volume counts rather than the bare '/'.
        var dataRoot = drives
            .Select(d => Path.GetFullPath(d.Root))
            .Where(r => WithSeparator(data).StartsWith(WithSeparator(r), StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(r => r.Length)
            .FirstOrDefault() ?? Path.GetPathRoot(data) ?? "";
        // A drive reporting zero total size is skipped as unusable; among the rest the most free
        // space wins.
        var drive = drives
            .Where(d => !string.Equals(Path.GetFullPath(d.Root), dataRoot, StringComparison.OrdinalIgnoreCase)
                        && d.TotalBytes > 0)
            .OrderByDescending(d => d.FreeBytes)
            .FirstOrDefault();
        if (drive != null)
        {
            return Path.Combine(drive.Root, FolderName);
        }
        // Trailing separators are cut first, or GetDirectoryName would return the data folder
        // itself instead of its parent.
        var parent = Path.GetDirectoryName(data.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return Path.Combine(string.IsNullOrEmpty(parent) ? dataRoot : parent, FolderName);
    }

    /// <summary>
    /// <c>null</c> when the folder is one the portal will use, otherwise an English sentence
    /// saying what's wrong.
    /// </summary>
    public static string? FolderProblem(string? folder, string? dataDirectory)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return "Enter a folder on this server, for example D:\\CustomerPortal-backups.";
        }
        var f = folder.Trim();
        // Only absolute paths are accepted, because a relative one would follow the process's
        // working directory.
        if (!Path.IsPathFullyQualified(f) || f.Any(char.IsControl) || f.IndexOfAny(new[] { '*', '?', '"', '<', '>', '|' }) >= 0)
        {
            return "Enter a full folder path, for example D:\\CustomerPortal-backups.";
        }
        if (dataDirectory != null && IsInside(f, dataDirectory))
        {
            return "Choose a folder outside the portal's data folder, for example on a second disk.";
        }
        return null;
    }

    private static string WithSeparator(string path) =>
        path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

    private static bool IsInside(string folder, string dataDirectory)
    {
        // A separator is added to both sides so "D:\data2" isn't taken as inside "D:\data".
        var f = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var d = Path.GetFullPath(dataDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Both directions are refused: the backups can't sit inside the data folder, and the data
        // folder can't sit inside the backups.
        return f.StartsWith(d, StringComparison.OrdinalIgnoreCase) || d.StartsWith(f, StringComparison.OrdinalIgnoreCase);
    }

    private string Folder(BackupSettings settings)
    {
        var folder = FolderFor(settings);
        // Checked again when used, because the default folder and saved settings never passed
        // through the form's validation.
        if (FolderProblem(folder, _paths.DataDirectory) is { } problem)
        {
            throw new BackupDestinationException(L[problem], null);
        }
        try
        {
            Directory.CreateDirectory(folder);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            throw new BackupDestinationException(L["This server: the folder {0} can't be used: {1}", folder, e.Message], e);
        }
        return folder;
    }

    public Task<string> TestAsync(BackupSettings settings, CancellationToken ct) => Wrap(() =>
    {
        var folder = Folder(settings);
        // A throwaway file proves write access, not just that the folder exists; the GUID keeps
        // parallel tests from colliding.
        var temporary = Path.Combine(folder, $"portal-write-test-{Guid.NewGuid():N}.tmp");
        File.WriteAllText(temporary, "portal backup write test");
        File.Delete(temporary);
        var count = List(folder).Count;
        var free = FreeBytes(folder);
        return Task.FromResult(free is { } bytes
            ? L["This server: the folder {0} can be written to; {1} backup(s) in it, {2} GB free.", folder, count,
                (bytes / 1024d / 1024d / 1024d).ToString("0.0", CultureInfo.CurrentCulture)].Value
            : L["This server: the folder {0} can be written to; {1} backup(s) in it.", folder, count].Value);
    });

    public Task UploadAsync(BackupSettings settings, string localFile, string name, CancellationToken ct) => Wrap(async () =>
    {
        var folder = Folder(settings);
        // Written under a name the listing doesn't take, then swapped in, so a half-written file
        // never sits where a backup of the day is waiting.
        var temporary = Path.Combine(folder, name + ".partial");
        await using (var source = new FileStream(localFile, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan))
        await using (var target = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 81920))
        {
            await source.CopyToAsync(target, ct);
        }
        // overwrite replaces a backup of the same name, so a repeated upload of the same name
        // succeeds.
        File.Move(temporary, Path.Combine(folder, name), overwrite: true);
        return true;
    });

    public Task<List<RemoteBackup>> ListAsync(BackupSettings settings, CancellationToken ct) => Wrap(() =>
        Task.FromResult(List(Folder(settings))));

    /// <summary>
    /// Files whose name gives no creation time are left out, so stray .cpbak files are never listed
    /// or pruned.
    /// </summary>
    private static List<RemoteBackup> List(string folder) => new DirectoryInfo(folder)
        .EnumerateFiles("*.cpbak")
        .Select(f => BackupNames.CreatedFrom(f.Name) is { } created
            ? new RemoteBackup(f.Name, created, f.Length, null)
            : null)
        .OfType<RemoteBackup>()
        .OrderByDescending(b => b.CreatedUtc)
        .ToList();

    public Task DeleteAsync(BackupSettings settings, RemoteBackup backup, CancellationToken ct) => Wrap(() =>
    {
        File.Delete(PathOf(settings, backup.Name));
        return Task.FromResult(true);
    });

    public Task DownloadAsync(BackupSettings settings, RemoteBackup backup, Stream destination, CancellationToken ct) => Wrap(async () =>
    {
        await using var source = new FileStream(PathOf(settings, backup.Name), FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan);
        await source.CopyToAsync(destination, ct);
        return true;
    });

    private string PathOf(BackupSettings settings, string name)
    {
        // Only backup names get through, so a name from a request can't reach another file through
        // Path.Combine.
        if (!BackupNames.IsBackupName(name))
        {
            throw new BackupDestinationException(L["That is not a backup of the portal."], null);
        }
        return Path.Combine(Folder(settings), name);
    }

    private static long? FreeBytes(string folder)
    {
        try
        {
            // Free space is optional in the test message; any failure to read it just gives the
            // shorter message.
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!).AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private async Task<T> Wrap<T>(Func<Task<T>> action)
    {
        try
        {
            return await action();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new BackupDestinationException(L["This server: {0}", e.Message], e);
        }
    }
}
