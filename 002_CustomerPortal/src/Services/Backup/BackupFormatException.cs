namespace CustomerPortal.Services.Backup;

/// <summary>A backup file could not be read. The message is a text key that the caller translates.</summary>
public sealed class BackupFormatException(BackupProblem problem, string message) : Exception(message)
{
    public BackupProblem Problem { get; } = problem;
}
