using System.Security.Cryptography.X509Certificates;

namespace CustomerPortal.Services.M365;

/// <summary>
/// Gives Microsoft Graph a bearer token.
/// </summary>
public interface IGraphTokenSource
{
    Task<string> GetTokenAsync(string tenantId, string clientId, X509Certificate2 certificate,
        CancellationToken ct);

    /// <summary>
    /// Drops whatever is cached, after Graph has refused a token. Does nothing by default.
    /// </summary>
    void Forget() { }
}
