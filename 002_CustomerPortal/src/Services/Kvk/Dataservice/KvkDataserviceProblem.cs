namespace CustomerPortal.Services.Kvk.Dataservice;

public enum KvkDataserviceProblem
{
    /// <summary>
    /// None is the default. NotConfigured is not treated as broken.
    /// </summary>
    None,
    /// <summary>No number, or no certificate — unconfigured is not broken.</summary>
    NotConfigured,
    /// <summary>KvK turned the certificate away.</summary>
    Refused,
    /// <summary>A number is on file, but not entitled to the product asked for.</summary>
    NoProduct,
    /// <summary>
    /// Tls, Network and Timeout are failures of the connection. Unreadable and Signature are about
    /// the response.
    /// </summary>
    Tls,
    Network,
    Timeout,
    Unreadable,
    Signature,
    /// <summary>The answer is signed, but by a certificate the portal does not know as KvK's.</summary>
    UntrustedCertificate,
}
