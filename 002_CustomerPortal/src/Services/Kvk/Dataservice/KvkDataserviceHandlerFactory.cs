using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace CustomerPortal.Services.Kvk.Dataservice;

/// <summary>Builds the HTTP message handler of one call to the Dataservice — and is the seam in the code for the tests.</summary>
/// <remarks>
/// The handler sends the call with the integration certificate (2-way SSL). When a set of KVK certificates is given, the
/// server certificate is checked against it (<see cref="KvkCertificateSet"/>); with the empty set the check is off.
/// </remarks>
public interface IKvkDataserviceHandlerFactory
{
    /// <summary>The call <b>without</b> the KVK certificate check.</summary>
    HttpMessageHandler Create(X509Certificate2 clientCertificate);

    /// <summary>Builds the handler that sends the call with the integration certificate and the KVK certificate check.</summary>
    HttpMessageHandler Create(X509Certificate2 clientCertificate, KvkCertificateSet kvkCertificates) => Create(clientCertificate);
}

/// <summary>The production handler: TLS 1.2 or 1.3, client certificate, connect timeout and server certificate check (requirement 4).</summary>
/// <remarks>
/// Pooled connections live for two minutes, after which a fresh connection is opened.
/// </remarks>
public sealed class KvkDataserviceHandlerFactory : IKvkDataserviceHandlerFactory
{
    /// <inheritdoc />
    public HttpMessageHandler Create(X509Certificate2 clientCertificate) => Create(clientCertificate, KvkCertificateSet.Empty);

    /// <inheritdoc />
    public HttpMessageHandler Create(X509Certificate2 clientCertificate, KvkCertificateSet kvkCertificates) => new SocketsHttpHandler
    {
        ConnectTimeout = TimeSpan.FromSeconds(15),
        PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        AllowAutoRedirect = false,
        UseCookies = false,
        SslOptions = new SslClientAuthenticationOptions
        {
            ClientCertificates = [clientCertificate],
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            LocalCertificateSelectionCallback = (_, _, _, _, _) => clientCertificate,
            RemoteCertificateValidationCallback = kvkCertificates.IsEmpty ? null
                : (_, server, _, errors) => KvkServerTrust.AcceptServer(
                    server as X509Certificate2 ?? (server is null ? null : X509CertificateLoader.LoadCertificate(server.GetRawCertData())),
                    errors, kvkCertificates),
        },
    };
}
