using System.Security.Cryptography.X509Certificates;

namespace CustomerPortal.Services.Signing;

/// <summary>The certificate used to seal signed documents, with its chain.</summary>
public sealed class SealingCertificate : IDisposable
{
    /// <summary>
    /// The certificate and chain are stored as given, and this instance disposes them.
    /// </summary>
    public SealingCertificate(X509Certificate2 certificate, X509Certificate2Collection chain, bool fromWindowsStore = false)
    {
        Certificate = certificate;
        Chain = chain;
        FromWindowsStore = fromWindowsStore;
    }

    public X509Certificate2 Certificate { get; }
    public X509Certificate2Collection Chain { get; }

    /// <summary>True when the Windows certificate store supplied the certificate.</summary>
    public bool FromWindowsStore { get; }

    /// <summary>PIN of the token holding the key; kept in memory for this process only.</summary>
    public string? TokenPin { get; set; }

    /// <summary>The timestamp server the seal asks, or null for a seal without a timestamp.</summary>
    public Uri? TimestampUrl { get; set; }

    /// <summary>Whether the key is on a token from the Windows store that the portal holds the PIN of.</summary>
    public bool HasTokenAccess => FromWindowsStore && TokenPin is not null;

    public void Dispose()
    {
        Certificate.Dispose();
        // The chain certificates are disposed along with the leaf, so callers must not keep using
        // them after Dispose.
        foreach (var cert in Chain) cert.Dispose();
    }
}
