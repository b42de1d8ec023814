/*
 * Backup location and password states, each with Unknown as member zero, plus an interface that
 * reports both asynchronously.
 */
namespace CustomerPortal.Services.Security;

public enum BackupLocationState { Unknown, NotSharePoint, Separate, FolderClosed, FolderOpen }

public enum BackupPasswordStrength { Unknown, NotSet, Weak, Strong }

public interface IBackupHardeningStatus
{
    Task<BackupPasswordStrength> PasswordStrengthAsync(CancellationToken ct = default);
    Task<BackupLocationState> LocationAsync(CancellationToken ct = default);
}
