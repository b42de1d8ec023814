namespace CustomerPortal.Services.Backup;

/// <summary>How a restore ended (result.json), recorded by the portal on its first start afterwards.</summary>
public sealed record RestoreOutcome
{
    public Guid JobId { get; init; }
    public bool Ok { get; init; }
    public string? Error { get; init; }
    public DateTimeOffset StartedUtc { get; init; }
    public DateTimeOffset FinishedUtc { get; init; }
    public string Source { get; init; } = "";
    public string BackupName { get; init; } = "";
    public string SafetyName { get; init; } = "";
    public Guid? ByUserId { get; init; }
    public string? ByName { get; init; }
    public DateTimeOffset RequestedUtc { get; init; }
    public DateTimeOffset BackupCreatedUtc { get; init; }

    /// <summary>Whether the data from just before the restore was put back after a failure.</summary>
    public bool RolledBack { get; init; }
}
