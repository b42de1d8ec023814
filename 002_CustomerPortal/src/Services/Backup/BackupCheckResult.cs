namespace CustomerPortal.Services.Backup;

/// <summary>What opening and checking a backup found: the problems, the database's integrity check, the
/// manifest and the number of rows in the main tables.</summary>
public sealed record BackupCheckResult(
    bool Ok,
    List<string> Problems,
    string? IntegrityCheck,
    BackupManifest? Manifest,
    Dictionary<string, long> TableCounts);
