namespace CustomerPortal.Services.Licensing;

/// <summary>
/// Why an activation didn't happen — stable identifiers, so the page can translate
/// the message itself without the service depending on any particular page.
/// </summary>
public enum LicenseProblem
{
    /// <summary>This portal isn't reachable from the world, so a key could never have been
    /// checked here.</summary>
    NoPublicAddress,

    /// <summary>The key itself is fine, but it was made for another address.</summary>
    WrongAddress,

    /// <summary>
    /// The key was valid but its period has passed.
    /// </summary>
    Expired,
}
