using System.Security.Cryptography.X509Certificates;

namespace CustomerPortal.Services.Signing;

// A certificate from the Windows store as a person sees it in the picker, not the certificate object.
public sealed record WindowsCertificateChoice(
    string Thumbprint,
    StoreLocation Location,
    string Subject,
    string Issuer,
    DateTime NotBefore,
    DateTime NotAfter,
    string KeyType,
    QualifiedInfo Qualified,
    bool LikelyAatl,
    bool Expired
);
