namespace CustomerPortal.Services.Licensing;

/// <summary>What the portal knows about its license, resolved once and
/// read by everything that needs it - the banner, the customer cap, and
/// the API.</summary>
public sealed record LicenseState(
    LicenseStatus Status,
    LicenseData?  License,
    string?       Problem,
    int?          MaxCustomers,
    int           ActiveCustomers,
    DateTimeOffset Now)
{
    /// <summary>Seats in use at or over the limit. Reaching the last
    /// seat is normal; only going past it is a problem.</summary>
    public bool AtLimit => MaxCustomers is { } cap && ActiveCustomers >= cap;

    /// <summary>
    /// Example: cap 50 with 50 active is AtLimit but not OverLimit, and 51 active is both. A null
    /// cap is never either.
    /// </summary>
    public bool OverLimit => MaxCustomers is { } cap && ActiveCustomers > cap;

    /// <summary>True when the license works today but runs out soon enough
    /// to be worth saying so.</summary>
    public bool ExpiresSoon =>
        Status == LicenseStatus.Valid
        && License?.ExpiresAt is { } ends
        && ends - Now <= LicenseService.WarnBefore;
}
