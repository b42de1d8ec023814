namespace CustomerPortal.Services.BulkIntake;

/// <summary>The free space of the drive a folder lives on.</summary>
public sealed class DriveDiskSpace : IDiskSpace
{
    /// <summary>
    /// Resolved to a full path first, so a relative data directory still names the drive root
    /// DriveInfo needs.
    /// </summary>
    public long FreeBytes(string folder) =>
        new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!).AvailableFreeSpace;
}
