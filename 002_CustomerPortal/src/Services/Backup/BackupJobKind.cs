/*
 * Names the four kinds of job the backup work runs: backup, restore test, move package, restore.
 */
namespace CustomerPortal.Services.Backup;

public enum BackupJobKind
{
    Backup,
    RestoreTest,
    MovePackage,
    Restore,
}
