using System.ServiceProcess;
using Microsoft.AspNetCore.Authorization;

namespace CustomerPortal.Services.ServerStatus;

/// <summary>Real probe: queries the Service Control Manager by name. The portal reaches no other machine — it asks SCM which tells it what the host is doing right now (installed vs. running). On a non-Windows host, says so plainly rather than guessing.</summary>
public sealed class WindowsServiceStatusProbe : IServiceStatusProbe
{
    public ServiceState State(string serviceName) => Query(serviceName);

    /// <summary>Running RIGHT NOW, per Windows — never where the app believes it is. False for anything that isn't <see cref="ServiceState.Running"/>.</summary>
    public static bool IsRunning(string serviceName) => Query(serviceName) == ServiceState.Running;

    private static ServiceState Query(string serviceName)
    {
        // ServiceController works only on Windows; elsewhere the state is reported plainly instead
        // of being queried.
        if (!OperatingSystem.IsWindows()) return ServiceState.NotWindows;

        try
        {
            using ServiceController controller = new(serviceName);
            // Pending states fold into Starting or Stopping, so a service mid-transition never
            // counts as running.
            return controller.Status switch
            {
                ServiceControllerStatus.Running => ServiceState.Running,
                ServiceControllerStatus.Stopped => ServiceState.Stopped,
                ServiceControllerStatus.StartPending or ServiceControllerStatus.ContinuePending => ServiceState.Starting,
                ServiceControllerStatus.StopPending or ServiceControllerStatus.PausePending => ServiceState.Stopping,
                ServiceControllerStatus.Paused => ServiceState.Paused,
                _ => ServiceState.Unknown,
            };
        }
        catch (InvalidOperationException)
        {
            // ServiceController throws InvalidOperationException when no service by this name
            // exists, so that case reads as not installed rather than as a failure.
            return ServiceState.NotInstalled;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // A Win32 error, such as access denied, says nothing about whether the service runs,
            // so it maps to Unknown.
            return ServiceState.Unknown;
        }
    }
}
