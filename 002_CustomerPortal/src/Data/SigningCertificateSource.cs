namespace CustomerPortal.Data;

/// <summary>How a sealing certificate got into the certificate store.</summary>
public enum SigningCertificateSource
{
    /// <summary>Issued by the portal's own code from the service's root authority (M3 cert-authority pilot).</summary>
    Generated = 0,

    /// <summary>An uploaded certificate+key pair — considered only if the same root check passes.</summary>
    Uploaded = 1,

    /// <summary>Reference to a store certificate by thumbprint (considered only with a passing chain check).</summary>
    WindowsStore = 2,
}
