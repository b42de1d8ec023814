/*
 * Stores a certificate by thumbprint, subject and issuer, with its PFX held as protected text, its
 * validity window, its source and an active flag.
 */
namespace CustomerPortal.Data;

// A seal certificate.
public class SigningCertificate
{
    public Guid Id { get; set; }
    public string Thumbprint { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Issuer { get; set; } = "";
    public string ProtectedPfx { get; set; } = "";
    public DateTimeOffset NotBefore { get; set; }
    public DateTimeOffset NotAfter { get; set; }
    public SigningCertificateSource Source { get; set; }
    public bool IsActive { get; set; }
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>
    /// Both are nullable and unset by default.
    /// </summary>
    public string? StoreLocation { get; set; }
    public string? ProtectedTokenPin { get; set; }
}
