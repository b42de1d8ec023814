using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.M365;

/// <summary>
/// Finds the Microsoft 365 tenant of a domain from the sign-in authority's OpenID configuration:
/// its issuer names the tenant id. An unknown domain is a 400 there, and that is no tenant.
/// </summary>
public class EntraTenantLookup(IHttpClientFactory httpFactory, IOptions<Microsoft365Defaults> options) : ITenantLookup
{
    /// <summary>
    /// The domains that may name the organization, most telling first: the sender mailbox's
    /// domain, then the tenant's own domain behind a SharePoint address (contoso.sharepoint.com is
    /// contoso.onmicrosoft.com).
    /// </summary>
    public static IEnumerable<string> CandidateDomains(MicrosoftSettings settings)
    {
        var domains = new List<string>();
        var at = settings.SenderMailbox?.LastIndexOf('@') ?? -1;
        if (at > 0) domains.Add(settings.SenderMailbox![(at + 1)..].Trim().ToLowerInvariant());
        if (settings.TryGetSiteAddress(out var host, out _) && host.EndsWith(".sharepoint.com", StringComparison.OrdinalIgnoreCase))
            domains.Add(host[..host.IndexOf('.')].ToLowerInvariant() + ".onmicrosoft.com");
        return domains.Distinct();
    }

    public async Task<string?> FindTenantIdAsync(string domain, CancellationToken ct)
    {
        var address = $"{options.Value.Authority.TrimEnd('/')}/{Uri.EscapeDataString(domain)}/v2.0/.well-known/openid-configuration";
        using var response = await httpFactory.CreateClient().GetAsync(address, ct);
        if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        var issuer = doc.RootElement.TryGetProperty("issuer", out var i) ? i.GetString() : null;
        // The issuer is {authority}/{tenant id}/v2.0; the id is the one segment that is a Guid.
        return Uri.TryCreate(issuer, UriKind.Absolute, out var uri)
            ? uri.Segments.Select(s => s.Trim('/')).FirstOrDefault(s => Guid.TryParse(s, out _))
            : null;
    }
}
