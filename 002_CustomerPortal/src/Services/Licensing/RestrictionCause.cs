namespace CustomerPortal.Services.Licensing;

/// <summary>
/// What stopped, and so what refreshing it will and will not change.
/// </summary>
public enum RestrictionCause
{
    /// <summary>No file on the share, or one that says the licence is not what it should be.</summary>
    StatusFile,
    /// <summary>The licence itself could not be checked just now.</summary>
    LicenseCheck,
}
