using System.Text.Json;

namespace CustomerPortal.Services.Backup;

/// <summary>
/// What the last restore test found, which is the only thing that proves a backup is any good.
/// </summary>
public sealed record BackupRestoreTest(
    DateTimeOffset AtUtc,
    string Destination,
    string FileName,
    bool Ok,
    string Summary);
