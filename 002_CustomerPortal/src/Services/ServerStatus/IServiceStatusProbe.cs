/*
 * Synchronously maps a service name to a ServiceState, which has NotInstalled and NotWindows
 * alongside the running and stopped states.
 */
namespace CustomerPortal.Services.ServerStatus;

public enum ServiceState
{
    Unknown,
    NotInstalled,
    Running,
    Stopped,
    Starting,
    Stopping,
    Paused,
    NotWindows,
}

public interface IServiceStatusProbe
{
    ServiceState State(string serviceName);
}
