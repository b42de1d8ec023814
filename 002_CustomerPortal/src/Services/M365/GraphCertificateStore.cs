using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CustomerPortal.Data;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.M365;

/// <summary>
/// Holds the application's certificate for signing in to Microsoft Graph — one active at a time, a
/// second created before the first is retired, so the change never falls while the application has
/// none.
/// </summary>
/// <remarks>
/// The certificate is generated here, its private half is stored protected by the Data Protection
/// keys the application already keeps, and only the public half is exported.
/// </remarks>
public class GraphCertificateStore
{
    public const string Subject = "CN=CustomerPortal Microsoft Graph";

    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(365);

    /// <summary>How far ahead of its end a certificate is told apart from one that merely exists.</summary>
    public static readonly TimeSpan ExpiryWarning = TimeSpan.FromDays(30);

    private readonly IDataProtector _protector;
    private readonly AppDbContext _db;
    private readonly AuditLog _audit;
    private readonly TimeProvider _clock;

    public GraphCertificateStore(AppDbContext db, IDataProtectionProvider protection, AuditLog audit, TimeProvider clock)
    {
        _db = db;
        _audit = audit;
        _clock = clock;
        // The purpose string isolates these payloads; changing it makes every stored certificate
        // unreadable.
        _protector = protection.CreateProtector("CustomerPortal.GraphCertificate.v1");
    }

    /// <summary>
    /// Everything worth showing, newest first; a retired certificate stays listed until 90 days
    /// after it expired.
    /// </summary>
    public Task<List<GraphCredential>> ListAsync(CancellationToken ct = default)
        => _db.GraphCredentials.AsNoTracking()
            .Where(c => c.Status != GraphCredentialStatus.Retired || c.NotAfter > _clock.GetUtcNow().AddDays(-90))
            .OrderByDescending(c => c.CreatedAt)
            .ToListAsync(ct);

    /// <summary>Creates a pending certificate, ready to be uploaded to the app registration.</summary>
    public async Task<GraphCredential> GenerateAsync(CancellationToken ct = default)
    {
        var now = _clock.GetUtcNow();
        // The key exists only in memory here; its one lasting copy is the protected PFX below.
        using var key = RSA.Create(3072);
        var request = new CertificateRequest(Subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));

        // Starting five minutes early leaves room for clock skew on the signing side.
        using var certificate = request.CreateSelfSigned(now.AddMinutes(-5), now.Add(Lifetime));
        // The PFX holds the private key, so the buffer is wiped once it has been protected.
        var pfx = certificate.Export(X509ContentType.Pfx);
        try
        {
            var credential = new GraphCredential
            {
                Id = Guid.NewGuid(),
                Thumbprint = certificate.Thumbprint,
                Subject = certificate.Subject,
                NotBefore = certificate.NotBefore.ToUniversalTime(),
                NotAfter = certificate.NotAfter.ToUniversalTime(),
                Status = GraphCredentialStatus.Pending,
                CreatedAt = now,
                ProtectedPfx = Convert.ToBase64String(_protector.Protect(pfx)),
            };
            _db.GraphCredentials.Add(credential);
            _audit.Add("microsoft.certificate_created", null, "GraphCredential", credential.Thumbprint,
                new { credential.Thumbprint, credential.NotAfter });
            await _db.SaveChangesAsync(ct);
            return credential;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pfx);
        }
    }

    /// <summary>Gives back the public half, as the downloadable .cer the app registration is uploaded from.</summary>
    public async Task<(byte[] Data, string Thumbprint)?> ExportPublicAsync(Guid id, CancellationToken ct = default)
    {
        var credential = await _db.GraphCredentials.AsNoTracking().SingleOrDefaultAsync(c => c.Id == id, ct);
        // A retired row keeps only a placeholder in place of its PFX, so it cannot be loaded.
        if (credential is null || credential.Status == GraphCredentialStatus.Retired)
            return null;
        using var cert = Load(credential);
        return (cert.Export(X509ContentType.Cert), credential.Thumbprint);
    }

    /// <summary>
    /// Makes a pending certificate the one in use, retiring whichever was. Refused unless the
    /// certificate is pending.
    /// </summary>
    public async Task<bool> ActivateAsync(Guid id, CancellationToken ct = default)
    {
        var credential = await _db.GraphCredentials.SingleOrDefaultAsync(c => c.Id == id, ct);
        if (credential is null || credential.Status != GraphCredentialStatus.Pending)
            return false;

        // Every active row is retired, not just the first, which brings the store back to a single
        // active certificate.
        foreach (var current in await _db.GraphCredentials.Where(c => c.Status == GraphCredentialStatus.Active).ToListAsync(ct))
        {
            current.Status = GraphCredentialStatus.Retired;
            // No longer used, so the private half need not be kept either.
            current.ProtectedPfx = "-";
            _audit.Add("microsoft.certificate_retired", null, "GraphCredential", current.Thumbprint, null);
        }
        credential.Status = GraphCredentialStatus.Active;
        _audit.Add("microsoft.certificate_activated", null, "GraphCredential", credential.Thumbprint, null);
        // Retirement and activation are saved together, so either both happen or neither does.
        await _db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>Discards a certificate that was never activated.</summary>
    public async Task<bool> DeletePendingAsync(Guid id, CancellationToken ct = default)
    {
        var credential = await _db.GraphCredentials
            .SingleOrDefaultAsync(c => c.Id == id && c.Status == GraphCredentialStatus.Pending, ct);
        if (credential is null)
            return false;
        _db.GraphCredentials.Remove(credential);
        _audit.Add("microsoft.certificate_deleted", null, "GraphCredential", credential.Thumbprint, null);
        await _db.SaveChangesAsync(ct);
        return true;
    }

    public async Task<X509Certificate2?> LoadForSignInAsync(Guid? id = null, CancellationToken ct = default)
    {
        // With no id, SingleOrDefault throws if more than one certificate is active; with an id, a
        // pending one can be loaded to test it before activation.
        var credential = await (id is null
            ? _db.GraphCredentials.AsNoTracking().SingleOrDefaultAsync(c => c.Status == GraphCredentialStatus.Active, ct)
            : _db.GraphCredentials.AsNoTracking().SingleOrDefaultAsync(c => c.Id == id && c.Status != GraphCredentialStatus.Retired, ct));
        return credential is null ? null : Load(credential);
    }

    private X509Certificate2 Load(GraphCredential credential)
    {
        // Unprotect throws if the Data Protection keys that protected this row are no longer
        // available.
        var pfx = _protector.Unprotect(Convert.FromBase64String(credential.ProtectedPfx));
        try
        {
            // Ephemeral, so the private key is not left behind in a key container.
            return X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.EphemeralKeySet);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pfx);
        }
    }
}
