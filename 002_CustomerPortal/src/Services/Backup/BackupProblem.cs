namespace CustomerPortal.Services.Backup;

/// <summary>Why a backup file could not be read.</summary>
public enum BackupProblem
{
    /// <summary>
    /// The first member is also the default value of the type.
    /// </summary>
    NotABackup,
    UnsupportedVersion,
    WrongPassword,
    Damaged,
    Truncated,
}
