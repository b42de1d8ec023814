namespace CustomerPortal.Services.Backup;

/// <summary>Where a backup is written — one or more places at once.</summary>
[Flags]
public enum BackupDestinations
{
    /// <summary>
    /// None is 0, so HasFlag(None) is true for every value. Test for None with equality instead.
    /// </summary>
    None = 0,
    /// <summary>
    /// Each place is its own bit, so a backup can go to several at once.
    /// </summary>
    SharePoint = 1,
    Sftp = 2,
    /// <summary>
    /// Both is 3 and does not include Local. SharePoint, SFTP and Local together is 7.
    /// </summary>
    Both = SharePoint | Sftp,
    /// <summary>
    /// Declared after Both, but it is bit 4. Any new place must take the next free bit, 8.
    /// </summary>
    Local = 4,
}
