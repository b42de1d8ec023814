namespace CustomerPortal.Services.Backup;

/// <summary>
/// Everything about running beside the portal that is genuinely different on Windows and
/// Linux — enumerating the machine's drives, and leaving a small process behind to finish a
/// restore once the portal has been stopped.
/// </summary>
public interface IBackupHost
{
    /// <summary>
    /// The machine's own filesystems, rather than whatever happens to be mapped for the
    /// hosting process.
    /// </summary>
    IReadOnlyList<LocalDrive> FixedDrives();

    /// <summary>
    /// Why a restore cannot be carried out here.
    /// </summary>
    string RestoreUnavailableReason();

    /// <summary>
    /// Starts the machine's own side of a restore before the portal goes away — see
    /// <see cref="IRestoreMachine"/>.
    /// </summary>
    Task StartRestoreHelperAsync(CancellationToken ct);
}
