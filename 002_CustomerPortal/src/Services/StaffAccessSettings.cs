using System.Net;

namespace CustomerPortal.Services;

// The staff sign-in restrictions as they are in force: Microsoft-only sign-in with its break-glass
// account, and the admin network list.
public sealed record StaffAccessSettings(bool MicrosoftOnly, Guid? BreakGlassUserId, bool NetworksOn, string NetworksText, IReadOnlyList<IPNetwork> Networks)
{
    /// <summary>
    /// When the network list is off, every address is allowed, including a null address.
    /// </summary>
    public bool IsAllowed(IPAddress address) => !NetworksOn || AdminNetworkList.IsAllowed(Networks, address);

    // With no network list in force the break-glass account may sign in locally only at the machine.
    public bool BreakGlassAllowedFrom(IPAddress address)
    {
        // If the list is off, only loopback lets the break-glass account in. If it is on, it gets
        // the same list check as everyone else, and loopback passes that check too.
        if (!NetworksOn)
        {
            return address is not null && IPAddress.IsLoopback(address);
        }
        return AdminNetworkList.IsAllowed(Networks, address);
    }
}
