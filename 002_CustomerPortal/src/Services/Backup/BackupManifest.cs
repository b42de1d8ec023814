namespace CustomerPortal.Services.Backup;

/// <summary>
/// What is inside a backup ZIP, beside the portal's own version.
/// </summary>
public sealed record BackupManifest
{
    /// <summary>
    /// Defaults to 1 so a manifest without this field reads as the first format.
    /// </summary>
    public int    Format        { get; init; } = 1;
    public string PortalVersion { get; init; } = "";

    public DateTimeOffset CreatedUtc { get; init; }

    /// <summary>The taking machine's name, so "which computer was this" is readable at the restore.</summary>
    public string MachineName { get; init; } = "";

    /// <summary>The last applied EF Core migration.</summary>
    public string? SchemaMigration { get; init; }

    /// <summary>Whether the key ring is inside this backup.</summary>
    public bool KeysPortable { get; init; }

    /// <summary>
    /// Free text; null when no purpose was given.
    /// </summary>
    public string? Purpose { get; init; }

    public List<BackupManifestFile> Files { get; init; } = [];
}
