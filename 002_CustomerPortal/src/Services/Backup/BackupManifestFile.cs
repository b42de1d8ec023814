namespace CustomerPortal.Services.Backup;

/// <summary>One file in a backup: its name, its size in bytes and its SHA-256 (lowercase hex).</summary>
public sealed record BackupManifestFile(string Path, long Size, string Sha256);
