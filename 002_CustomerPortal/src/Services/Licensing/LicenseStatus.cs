namespace CustomerPortal.Services.Licensing;

/// <summary>
/// Unlicensed is the default value. Invalid is treated like it.
/// </summary>
public enum LicenseStatus
{
    /// <summary>No key looked for.</summary>
    Unlicensed,
    /// <summary>Within the period the key was checked for at the central portal.</summary>
    Valid,
    /// <summary>
    /// Expired lies between Valid and Invalid in order.
    /// </summary>
    Expired,
    /// <summary>There is a key, but it can't be read — a damaged copy, or one made for
    /// another portal. Handled like Unlicensed, but the page can say which.</summary>
    Invalid,
}
