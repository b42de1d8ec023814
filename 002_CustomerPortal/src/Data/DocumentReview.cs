namespace CustomerPortal.Data;

/// <summary>
/// Where a submitted document stands: waiting for a person to look at it, accepted, or
/// rejected (kept on the record with a remark, so the customer can see what to redo).
/// </summary>
public enum DocumentReview
{
    /// <summary>
    /// Pending is zero, so a new submission waits for a person by default.
    /// </summary>
    Pending = 0,
    Accepted = 1,
    Rejected = 2,
}
