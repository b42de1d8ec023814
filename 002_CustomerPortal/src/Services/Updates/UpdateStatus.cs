namespace CustomerPortal.Services.Updates;

/// <summary>The update check as the pages show it: on or off, the advice of the last list read, and
/// how the last attempt went.</summary>
public sealed record UpdateStatus
{
    public bool Enabled { get; init; }
    public UpdateAdvice? Advice { get; init; }
    public string PortalVersion { get; init; } = "";
    public string RuntimeVersion { get; init; } = "";
    public DateTimeOffset? LastAttemptUtc { get; init; }
    public DateTimeOffset? LastSuccessUtc { get; init; }
    public bool LastFailed { get; init; }
    public string? LastError { get; init; }

    /// <summary>Whether checking has failed for long enough (<see cref="UpdateCheck.FailureShownAfter"/>) to be worth a word on the dashboards.</summary>
    public bool ShowFailureOnDashboard { get; init; }
}
