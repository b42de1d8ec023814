namespace CustomerPortal.Services.Expiry;

/// <summary>
/// How close a date is, where Ok and Expired are the boundary cases and the rest the ones
/// that warn.
/// </summary>
public enum ExpiryLevel
{
    /// <summary>
    /// Ok is the default value. The order runs from furthest to closest.
    /// </summary>
    Ok,
    Warning,
    Urgent,
    Expired,
}
