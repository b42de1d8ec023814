namespace CustomerPortal.Services.Updates;

/// <summary>What the update check last did, kept under <c>Updates:State</c>: the list it last read, and
/// how the last attempt went.</summary>
public sealed record UpdateState
{
    public UpdateList? List { get; init; }
    public DateTimeOffset? LastAttemptUtc { get; init; }
    public DateTimeOffset? LastSuccessUtc { get; init; }
    public bool LastFailed { get; init; }
    public string? LastError { get; init; }

    /// <summary>When the checks started failing, kept through further failures.</summary>
    public DateTimeOffset? FailingSinceUtc { get; init; }
}
