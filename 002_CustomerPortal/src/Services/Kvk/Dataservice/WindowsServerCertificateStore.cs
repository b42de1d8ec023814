using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CustomerPortal.Services.Kvk.Dataservice;

/// <summary>The certificates in the Windows certificate store, so an administrator can choose one instead of typing a file path.</summary>
/// <remarks>
/// On Microsoft Windows this lists the certificates of the "Personal" store of the computer. Only certificates with their
/// <b>private key</b> are listed: a certificate without one cannot sign, so it cannot be an integration certificate.
///
/// On other operating systems the list is empty.
/// </remarks>
public sealed class WindowsServerCertificateStore : IServerCertificateStore
{
    private readonly ILogger<WindowsServerCertificateStore> logger;

    /// <summary>Creates the store.</summary>
    public WindowsServerCertificateStore(ILogger<WindowsServerCertificateStore> logger) => this.logger = logger;

    /// <inheritdoc />
    public IReadOnlyList<X509Certificate2> List()
    {
        // Off Windows there is no machine store to read, so the list is empty rather than an
        // exception.
        if (!OperatingSystem.IsWindows()) return Array.Empty<X509Certificate2>();

        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            // OpenExistingOnly keeps a missing store from being created; ReadOnly means listing
            // never needs write rights on the machine store.
            store.Open(OpenFlags.OpenExistingOnly | OpenFlags.ReadOnly);
            // Only certificates with a private key — the rest cannot sign a request and are no use as an integration certificate.
            return [.. store.Certificates.Where(c => c.HasPrivateKey)];
        }
        catch (CryptographicException ex)
        {
            // A store that cannot be read, for example for lack of rights, is logged and treated
            // as empty so the page still loads.
            logger.LogWarning("The Windows certificate store could not be read: {Message}", ex.Message);
            return Array.Empty<X509Certificate2>();
        }
    }

    /// <inheritdoc />
    public X509Certificate2? Find(string thumbprint)
    {
        // A blank thumbprint would match nothing, so it returns null without opening the store.
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(thumbprint)) return null;

        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.OpenExistingOnly | OpenFlags.ReadOnly);
            // Only a certificate with its private key can sign the request.
            var found = store.Certificates.Find(X509FindType.FindByThumbprint,
                KvkCertificateCheck.CleanThumbprint(thumbprint), validOnly: false);
            // Certificates without their private key are skipped, so a public-only copy with the
            // same thumbprint is never returned.
            return found.FirstOrDefault(c => c.HasPrivateKey);
        }
        catch (CryptographicException ex)
        {
            // Read failures give null, the same as "not found", so callers handle a single
            // outcome.
            logger.LogWarning("The Windows certificate store could not be read: {Message}", ex.Message);
            return null;
        }
    }
}
