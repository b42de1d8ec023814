namespace CustomerPortal.Services.Backup;

/// <summary>The Backup section: how the backup files are protected and how many are kept.</summary>
public sealed class BackupTuning
{
    /// <summary>How many iterations the password-based key derivation uses. Higher is slower - also for anyone trying to guess the password.</summary>
    public int Iterations { get; init; } = 600_000;

    /// <summary>How many backup files are kept on this machine.</summary>
    public int KeepLocal { get; init; } = 3;
}
