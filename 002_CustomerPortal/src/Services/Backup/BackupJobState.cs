namespace CustomerPortal.Services.Backup;

/// <summary>What the backup job is doing now, and how the last one ended.</summary>
public sealed record BackupJobState(
    bool Running,
    BackupJobKind? Kind,
    string? Step,
    DateTimeOffset? StartedUtc,
    DateTimeOffset? FinishedUtc,
    bool? LastOk,
    string? LastMessage);
