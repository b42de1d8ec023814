/*
 * Lists X509 certificates for a store location and opens one by thumbprint as a
 * SealingCertificate; it also exposes IsSupported.
 */
using System.Security.Cryptography.X509Certificates;

namespace CustomerPortal.Services.Signing;

public interface IWindowsCertificateStore
{
    bool IsSupported { get; }

    IReadOnlyList<X509Certificate2> List(StoreLocation location);

    SealingCertificate Open(string thumbprint, StoreLocation location);
}
