namespace CustomerPortal.Services.DnsCheck;

/// <summary>
/// What one check found.
/// </summary>
public enum DnsCheckStatus
{
    /// <summary>
    /// Ok is the default value. The members run from Ok to Problem in rising severity, with Info
    /// out of that order right after Ok.
    /// </summary>
    Ok,
    /// <summary>Noted, but not something the portal can say fails on its own.</summary>
    Info,
    /// <summary>Something to look at, but the people's mail still arrives.</summary>
    Warning,
    /// <summary>Their mail to this domain will not arrive, or their domain is not theirs.</summary>
    Problem,
}
