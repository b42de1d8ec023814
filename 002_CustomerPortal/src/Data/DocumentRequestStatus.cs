namespace CustomerPortal.Data;

/// <summary>
/// Where a document request stands.
/// </summary>
public enum DocumentRequestStatus
{
    /// <summary>
    /// The numbers do not follow the workflow: Accepted is 3, which comes after Cancelled.
    /// </summary>
    Open = 0,
    Received = 1,
    Cancelled = 2,
    Accepted = 3,
    NotApplicable = 4,
}
