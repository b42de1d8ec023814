namespace CustomerPortal.Services.Companies;

/// <summary>
/// FindAsync answers quietly when it finds nothing, so callers have to treat an empty result as
/// normal, not as an error.
/// </summary>
public interface IAddressLookup
{
    /// <summary>
    /// The street and town for a postcode and house number — quietly absent when
    /// the key isn't set, or there is no such address, or the service isn't
    /// reachable, so that typing an address is never blocked by it.
    /// </summary>
    Task<FoundAddress> FindAsync(string postcode, string houseNumber, CancellationToken ct);
}
