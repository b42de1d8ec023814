namespace CustomerPortal.Services.Kvk;

/// <summary>
/// The one way a register lookup goes wrong without it being a bug — a key switched off,
/// no such company, the quota used, the service down. Everything else is thrown.
/// </summary>
public enum KvkProblem
{
    /// <summary>
    /// None is the default, so an unset problem means the lookup worked.
    /// </summary>
    None,
    /// <summary>The key is not set.</summary>
    NotConfigured,
    /// <summary>The key is there and the service refuses it.</summary>
    InvalidKey,
    /// <summary>The company is not entitled to what was asked.</summary>
    NoAccess,
    /// <summary>
    /// NotFound and BadRequest are answers about the request, not about the key.
    /// </summary>
    NotFound,
    BadRequest,
    /// <summary>The daily quota is used.</summary>
    RateLimited,
    /// <summary>KvK itself will not answer just now.</summary>
    Unavailable,
}
