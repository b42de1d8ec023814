namespace CustomerPortal.Services.Bag;

public enum BagProblem
{
    /// <summary>
    /// None is the default, and it means the lookup worked.
    /// </summary>
    None,
    NotConfigured,
    /// <summary>The key has been refused — a different one is needed, at least until the
    /// production one arrives.</summary>
    Unauthorized,
    /// <summary>
    /// Unavailable covers the service being down. NotFound means the lookup got an answer of no
    /// address.
    /// </summary>
    NotFound,
    Unavailable,
}
