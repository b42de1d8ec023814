/*
 * Rates the HTTPS certificate of the portal's public address from the last health report, without
 * connecting itself. RunAsync reads the configured public base URL and that report. The static
 * Evaluate then checks the address, looks up the report item keyed "tls" and rates its expiry
 * against the context's current time. Only a result that is not Ok gets steps, a restart command
 * and a link to the DNS check page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CustomerPortal.Services.Expiry;
using CustomerPortal.Services.M365;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.Security.Checks;

/// <summary>
/// Does the portal's own public name still have a valid certificate. Caddy renews it by itself
/// 30 days before it expires, so when it does not, something outside the portal broke: the
/// router forwards nothing any more, the DNS name was moved, or Caddy cannot prove the address
/// any more. The daily check at night (IntegrationHealth) already tries this address over HTTPS.
/// </summary>
public sealed class HttpsCertificateCheck : ISecurityCheck
{
    private readonly IntegrationHealth _health;
    private readonly IOptions<PortalOptions> _portal;

    public const string Key = "https-certificate";
    private const string Title = "HTTPS certificate";

    public HttpsCertificateCheck(IntegrationHealth health, IOptions<PortalOptions> portal)
    {
        _health = health;
        _portal = portal;
    }

    public async Task<IReadOnlyList<SecurityCheckResult>> RunAsync(
        SecurityCheckContext context,
        CancellationToken ct)
    {
        string publicBaseUrl = _portal.Value.PublicBaseUrl;
        HealthReport? report = await _health.LastReportAsync(ct);
        return [Evaluate(publicBaseUrl, report, context.Now)];
    }

    public static SecurityCheckResult Evaluate(string publicBaseUrl, HealthReport? report, DateTimeOffset now)
    {
        // An address that does not parse as absolute, or that is not https, gives Unknown before
        // the report is looked at.
        if (!Uri.TryCreate(publicBaseUrl, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            return new SecurityCheckResult(Key, SecurityGroup.Connections, Title, SecurityLevel.Unknown, "Can't be determined: the portal has no public https:// address set.");
        }
        HealthItem? item = report?.Items.FirstOrDefault(i => i.Key == "tls");
        // If the tls item exists but has no expiry, its own text and arguments are shown. With no
        // item at all, the text says the nightly check will read this host's certificate.
        if (item?.ExpiresAt is not { } expires)
        {
            return new SecurityCheckResult(Key, SecurityGroup.Connections, Title, SecurityLevel.Unknown, item is not null ? new SecurityText(item.Text, item.Args) : new SecurityText("Can't be determined yet: the daily check at night reads the certificate of {0}.", uri.Host));
        }

        // days is rounded down. A certificate ending 14.9 days from now gives 14, which is already
        // Warning, while one ending 15.2 days away gives 15 and Ok. An expired certificate is
        // Critical whatever days holds, and its text shows only the date.
        int days = (int)Math.Floor((expires - now).TotalDays);
        SecurityLevel level = expires <= now ? SecurityLevel.Critical : days <= 14 ? SecurityLevel.Warning : SecurityLevel.Ok;
        SecurityText text = expires <= now
            ? new SecurityText("The HTTPS certificate of {0} expired on {1}: browsers warn visitors away.", uri.Host, CheckHelpers.Day(expires))
            : new SecurityText("The HTTPS certificate of {0} is valid until {1} ({2} days).", uri.Host, CheckHelpers.Day(expires), CheckHelpers.Number(days));
        // report is not null here, because item was found in it.
        SecurityCheckResult result = new(Key, SecurityGroup.Connections, Title, level, text) { CheckedAt = report!.CheckedAt };
        return level == SecurityLevel.Ok ? result : result with
        {
            Steps = [
                "Caddy renews the certificate by itself about 30 days before it expires. When it does not, the router or DNS usually changed.",
                "Check that the router forwards ports 443 and 80 to this PC and that the DNS check is green. Then restart Caddy with the command below.",
            ],
            Command = "Restart-Service CustomerPortalCaddy",
            Page = "/Admin/DnsCheck/Index",
            PageLabel = "Security > DNS check",
        };
    }
}
