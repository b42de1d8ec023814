using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;

namespace CustomerPortal.Services.ServerStatus;

/// <summary>What one call to the /health endpoint came back with: whether it answered "ok", how long it took, when the certificate it presented expires, and the error if the call failed.</summary>
public sealed record LiveHealth(string Address, bool Ok, string? Answer, TimeSpan? Took, DateTimeOffset? CertificateNotAfter, string? Error);

/// <summary>Real probe: asks our own /health endpoint (on loopback when an internal HTTPS port is set, otherwise at the public base address) and records the certificate expiry it sees. The endpoint's expected answer is "ok".</summary>
public sealed class HttpLiveHealthProbe : ILiveHealthProbe
{
    public async Task<LiveHealth?> CheckAsync(PortalOptions options, CancellationToken ct)
    {
        // An internal port takes precedence over the public address; with neither usable there is
        // nothing to call, and null is returned.
        Uri? address = options.InternalHttpsPort is int port
            ? new Uri($"https://127.0.0.1:{port}/health")
            : Uri.TryCreate(options.PublicBaseUrl, UriKind.Absolute, out Uri? parsed) ? new Uri(parsed, "/health") : null;
        if (address is null) return null;

        DateTimeOffset? notAfter = null;
        using HttpClientHandler handler = new()
        {
            // We're checking ourselves from ourselves — on loopback say yes to our own cert so a failure means the ENDPOINT is down, not a TLS quirk on loopback.
            ServerCertificateCustomValidationCallback = (request, certificate, _, errors) =>
            {
                // The expiry is captured during the handshake, so it survives even when the
                // request itself later fails.
                if (certificate is not null) notAfter = new DateTimeOffset(certificate.NotAfter.ToUniversalTime(), TimeSpan.Zero);
                // Certificate errors are accepted only for loopback; a public address must still
                // pass normal validation.
                return errors == System.Net.Security.SslPolicyErrors.None || request.RequestUri?.IsLoopback == true;
            },
        };
        using HttpClient client = new(handler) { Timeout = TimeSpan.FromSeconds(10) };

        Stopwatch clock = Stopwatch.StartNew();

        try
        {
            using HttpResponseMessage response = await client.GetAsync(address, ct);
            string answer = (await response.Content.ReadAsStringAsync(ct)).Trim();

            // Ok needs both a success status and the exact trimmed body "ok"; the stored answer is
            // cut to 40 characters.
            return new LiveHealth(address.ToString(), response.IsSuccessStatusCode && answer == "ok", answer.Length > 40 ? answer[..40] : answer, clock.Elapsed, notAfter, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // Timeouts and connection failures become a failed reading, keeping any certificate
            // expiry already seen.
            return new LiveHealth(address.ToString(), false, null, null, notAfter, ex.Message);
        }
    }
}
