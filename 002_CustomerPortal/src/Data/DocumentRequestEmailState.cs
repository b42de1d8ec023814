namespace CustomerPortal.Data;

/// <summary>
/// Whether a mail went out for a document request.
/// </summary>
public enum DocumentRequestEmailState
{
    /// <summary>
    /// NotAsked is zero, so a new request starts with no mail state.
    /// </summary>
    NotAsked = 0,
    Queued = 1,
    NoAddress = 2,
}
