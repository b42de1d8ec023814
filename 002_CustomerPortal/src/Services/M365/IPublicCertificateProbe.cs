namespace CustomerPortal.Services.M365;

/// <summary>
/// A certificate you can only see by holding a connection open — the check is that the cert
/// it shows back is the one <i>this portal's own name</i> has on it.
/// </summary>
public interface IPublicCertificateProbe
{
    /// <summary>
    /// Null when no expiry date could be read from the certificate.
    /// </summary>
    Task<DateTimeOffset?> NotAfterAsync(Uri address, CancellationToken ct);
}
