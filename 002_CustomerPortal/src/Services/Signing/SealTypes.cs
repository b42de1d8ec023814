namespace CustomerPortal.Services.Signing;

/// <summary>
/// Reason and Location may be null; they are copied unchanged into the signature options.
/// </summary>
public record SealRequest(string? Reason, string? Location);

/// <summary>
/// What <see cref="IDocumentSealer.SealAsync"/> produced: the signed PDF, the certificate that
/// signed it, and whether a timestamp made it in.
/// </summary>
public record SealResult(
    byte[] Pdf,
    string CertificateSubject,
    string CertificateThumbprint,
    bool Timestamped,
    string? Note);

/// <summary>
/// Who the signing certificate belongs to.
/// <paramref name="Issuer"/>/<paramref name="Thumbprint"/> tell one certificate from another
/// with the same subject.
/// </summary>
public record SealerIdentity(string Subject, string Issuer, string Thumbprint);

/// <summary>
/// The portal couldn't seal, and says why instead of sealing.
/// </summary>
public class SealingUnavailableException : Exception
{
    /// <summary>
    /// Carries a message meant for staff, such as what an owner has to do before sealing can work
    /// again.
    /// </summary>
    public SealingUnavailableException(string message) : base(message) { }
}
