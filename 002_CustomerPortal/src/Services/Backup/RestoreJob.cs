namespace CustomerPortal.Services.Backup;

/// <summary>A restore the portal has prepared for the restore helper (job.json).</summary>
public sealed record RestoreJob
{
    public Guid Id { get; init; }
    public DateTimeOffset RequestedUtc { get; init; }
    public Guid? ByUserId { get; init; }
    public string? ByName { get; init; }
    public string Source { get; init; } = "";
    public string BackupName { get; init; } = "";
    public DateTimeOffset BackupCreatedUtc { get; init; }

    /// <summary>The copy of the data made just before, to put back when the restore fails.</summary>
    public string SafetyName { get; init; } = "";

    /// <summary>The backup password, protected with the portal's key ring.</summary>
    public string ProtectedPassword { get; init; } = "";

    /// <summary>The portal's own /health on this machine, or null.</summary>
    public string? HealthUrl { get; init; }
}
