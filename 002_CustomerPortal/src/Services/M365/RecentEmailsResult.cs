namespace CustomerPortal.Services.M365;

/// <summary>
/// The per-user outcome of a recent-emails metadata pass. <see cref="State"/>
/// drives the dropdown's render branches, while
/// <see cref="Emails"/> is only ever populated in <see cref="RecentEmailsState.Found"/>.
/// <see cref="Detail"/> is an optional bounded, sanitised reason (for example the
/// Graph 403 re-consent message) surfaced in expanded detail and logs.
/// </summary>
public record RecentEmailsResult(
    RecentEmailsState State,
    IReadOnlyList<RecentEmail> Emails,
    string? Detail = null);
