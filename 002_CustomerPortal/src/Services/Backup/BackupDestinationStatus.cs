namespace CustomerPortal.Services.Backup;

/// <summary>
/// The outcome of the most recent backup attempt against one destination.
/// </summary>
public sealed record BackupDestinationStatus
{
    public DateTimeOffset? LastAttemptUtc { get; init; }

    public DateTimeOffset? LastSuccessUtc { get; init; }

    public string? LastSuccessFile { get; init; }

    public long? LastSize { get; init; }

    public double? LastDurationSeconds { get; init; }

    public DateTimeOffset? LastFailureUtc { get; init; }

    public string? LastError { get; init; }

    /// <summary>
    /// True only when the latest attempt stamped a success with the same time; a failed attempt
    /// after a success makes it false.
    /// </summary>
    public bool LastRunOk => LastAttemptUtc is not null && LastSuccessUtc == LastAttemptUtc;
}
