using System.Net.Http;
using System.Net.Security;
using System.ServiceProcess;

namespace CustomerPortal.Services.Backup;

/// <summary>The machine the real restore runs on: stops and starts the portal's Windows service and
/// waits for it to report healthy.</summary>
public sealed class WindowsRestoreMachine : IRestoreMachine
{
    private readonly string serviceName;

    public WindowsRestoreMachine(string serviceName = "CustomerPortal") => this.serviceName = serviceName;

    public Task StopPortalAsync(CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) return Task.CompletedTask;
        using var service = new ServiceController(serviceName);
        if (service.Status != ServiceControllerStatus.Stopped)
        {
            // Calling Stop while a stop is already pending would throw, so it only waits in that
            // case.
            if (service.Status != ServiceControllerStatus.StopPending) service.Stop();
            // WaitForStatus throws a timeout exception if the service is not stopped within two
            // minutes; nothing here catches it.
            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(2));
        }
        // A short pause so the stopped service lets go of its files.
        return Task.Delay(TimeSpan.FromSeconds(3), ct);
    }

    public Task StartPortalAsync(CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) return Task.CompletedTask;
        using var service = new ServiceController(serviceName);
        if (service.Status != ServiceControllerStatus.Running)
        {
            // As with stopping, Start is not called again while a start is already pending.
            if (service.Status != ServiceControllerStatus.StartPending) service.Start();
            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(2));
        }
        return Task.CompletedTask;
    }

    /// <summary>Polls the health URL every few seconds until it answers "ok", for up to five minutes; no URL
    /// counts as healthy. The portal's own certificate is accepted on loopback.</summary>
    public async Task<bool> WaitHealthyAsync(string? url, CancellationToken ct)
    {
        if (url is null) return true;
        using var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (request, _, _, errors) =>
                errors == SslPolicyErrors.None || request.RequestUri is { IsLoopback: true }
        };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
        var until = DateTimeOffset.UtcNow.AddMinutes(5);
        while (DateTimeOffset.UtcNow < until)
        {
            try
            {
                // A response counts only if its trimmed body is exactly "ok"; any other body, an
                // error status or a request timeout waits three seconds and tries again.
                if ((await http.GetStringAsync(url, ct)).Trim() == "ok") return true;
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) { }
            // Cancelling ct ends the wait by throwing here instead of returning false.
            await Task.Delay(TimeSpan.FromSeconds(3), ct);
        }
        return false;
    }
}
