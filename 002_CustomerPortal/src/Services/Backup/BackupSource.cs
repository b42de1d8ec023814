namespace CustomerPortal.Services.Backup;

/// <summary>One file that goes into a backup: its name inside the backup, where it is read from, and the
/// temporary file to delete afterwards, if it was made for the backup.</summary>
public sealed record BackupSource(string ArchivePath, string FilePath, string? TemporaryFile);
