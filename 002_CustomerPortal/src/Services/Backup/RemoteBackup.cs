namespace CustomerPortal.Services.Backup;

/// <summary>A backup file as it is stored remotely: its name, when it was made (UTC), its size in bytes and the storage's own id, if any.</summary>
public sealed record RemoteBackup(string Name, DateTimeOffset CreatedUtc, long Size, string? Id = null);
