/*
 * Checks live health asynchronously from the portal options and returns a LiveHealth.
 */
namespace CustomerPortal.Services.ServerStatus;

public interface ILiveHealthProbe
{
    Task<LiveHealth> CheckAsync(PortalOptions options, CancellationToken ct);
}
