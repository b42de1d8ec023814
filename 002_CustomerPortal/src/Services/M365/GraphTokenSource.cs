using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using Azure.Core;
using Azure.Identity;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.M365;

/// <summary>
/// Application tokens for Microsoft Graph: the client-credentials grant, signed with the portal's
/// certificate, at the sign-in authority of the settings. A token is kept until five minutes
/// before it runs out, per tenant, app and certificate.
/// </summary>
public class GraphTokenSource(IOptions<Microsoft365Defaults> options, TimeProvider clock) : IGraphTokenSource
{
    public const string GraphScope = "https://graph.microsoft.com/.default";

    private readonly ConcurrentDictionary<string, AccessToken> _cache = new();

    public async Task<string> GetTokenAsync(string tenantId, string clientId, X509Certificate2 certificate,
        CancellationToken ct)
    {
        var key = $"{tenantId}|{clientId}|{certificate.Thumbprint}";
        if (_cache.TryGetValue(key, out var cached) && cached.ExpiresOn > clock.GetUtcNow().AddMinutes(5))
            return cached.Token;

        // Throws AuthenticationFailedException when Entra refuses; its message carries the AADSTS code.
        var credential = new ClientCertificateCredential(tenantId, clientId, certificate,
            new ClientCertificateCredentialOptions
            {
                AuthorityHost = new Uri(options.Value.Authority),
                // The authority is taken as given, without asking Microsoft whether it knows it.
                DisableInstanceDiscovery = true,
            });
        var token = await credential.GetTokenAsync(new TokenRequestContext([GraphScope]), ct);
        _cache[key] = token;
        return token.Token;
    }

    public void Forget() => _cache.Clear();
}
