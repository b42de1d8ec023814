/*
 * Stores a certificate credential by thumbprint and subject, with its PFX kept as protected text,
 * its validity window from NotBefore to NotAfter, and a status.
 */
namespace CustomerPortal.Data;

public class GraphCredential
{
    public Guid Id { get; set; }
    public string Thumbprint { get; set; } = "";
    public string Subject { get; set; } = "";
    public string ProtectedPfx { get; set; } = "";
    public DateTimeOffset NotBefore { get; set; }
    public DateTimeOffset NotAfter { get; set; }
    public GraphCredentialStatus Status { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
