using System.Diagnostics;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace CustomerPortal.Services.Backup;

/// <summary>
/// The machine the portal runs on, for the backup: its fixed drives, and the restore helper. A one-click
/// restore stops and starts the portal's Windows service, so it is only offered where the portal runs as
/// one; elsewhere <see cref="RestoreUnavailableReason"/> says why.
/// </summary>
public sealed class BackupHost : IBackupHost
{
    public IReadOnlyList<LocalDrive> FixedDrives()
    {
        var drives = new List<LocalDrive>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (drive.DriveType == DriveType.Fixed && drive.IsReady)
                    drives.Add(new LocalDrive(drive.RootDirectory.FullName, drive.AvailableFreeSpace, drive.TotalSize));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        return drives;
    }

    public string RestoreUnavailableReason() =>
        OperatingSystem.IsWindows() && WindowsServiceHelpers.IsWindowsService()
            ? null!
            : "A one-click restore needs the portal to run as the Windows service on this server.";

    /// <summary>Starts this program again as the restore helper (<see cref="RestoreHelperCommand"/>), which
    /// outlives the service it stops.</summary>
    public Task StartRestoreHelperAsync(CancellationToken ct)
    {
        var program = Environment.ProcessPath ?? throw new InvalidOperationException("The program's path is unknown.");
        var start = new ProcessStartInfo(program) { UseShellExecute = false, CreateNoWindow = true };
        if (Path.GetFileNameWithoutExtension(program).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            start.ArgumentList.Add(typeof(BackupHost).Assembly.Location);
        start.ArgumentList.Add(RestoreHelperCommand.Verb);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("The restore helper did not start.");
        return Task.CompletedTask;
    }
}
