using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CustomerPortal.Services.Kvk.Dataservice;

/// <summary>
/// The certificate chain a KvK Dataservice connection was validated against.
/// </summary>
public sealed class KvkCertificateSet(IEnumerable<X509Certificate2> certificates)
{
    /// <summary>
    /// Shared instance for blank input; its certificate list is empty.
    /// </summary>
    public static readonly KvkCertificateSet Empty = new([]);

    /// <summary>Deduplicated by thumbprint.</summary>
    public IReadOnlyList<X509Certificate2> Certificates { get; } =
        certificates.DistinctBy(c => c.Thumbprint).ToList();

    public bool IsEmpty => Certificates.Count == 0;

    /// <summary>Self-signed certificates: the trust anchors.</summary>
    public IEnumerable<X509Certificate2> Roots =>
        Certificates.Where(c => KindOf(c) == KvkCertificateKind.Root);

    public IEnumerable<X509Certificate2> Intermediates =>
        Certificates.Where(c => KindOf(c) == KvkCertificateKind.Intermediate);

    public IEnumerable<X509Certificate2> Servers =>
        Certificates.Where(c => KindOf(c) == KvkCertificateKind.Server);

    /// <summary>A connection is no more trustworthy than its weakest link.</summary>
    public X509Certificate2? EarliestExpiring =>
        Certificates.MinBy(c => c.NotAfter.ToUniversalTime());

    /// <summary>
    /// A certificate without a basic-constraints extension, or one that is not a CA, counts as a
    /// server certificate.
    /// </summary>
    public static KvkCertificateKind KindOf(X509Certificate2 certificate)
    {
        var authority = certificate.Extensions.OfType<X509BasicConstraintsExtension>()
            .FirstOrDefault()?.CertificateAuthority ?? false;
        if (!authority) return KvkCertificateKind.Server;
        // Root means the subject and issuer names are byte-for-byte equal in their DER encoding.
        // The signature itself is not checked, so this is a naming test only.
        return certificate.SubjectName.RawData.AsSpan().SequenceEqual(
                   certificate.IssuerName.RawData)
            ? KvkCertificateKind.Root
            : KvkCertificateKind.Intermediate;
    }

    /// <summary>The subject's common name, or the whole name when it has none.</summary>
    public static string CommonName(X500DistinguishedName name) =>
        Attribute(name, "2.5.4.3") ?? name.Name;

    /// <summary>
    /// The subject's common name out of an X.500 subject string. A string that
    /// is no name at all passes through, so this never empties a message it
    /// could not improve.
    /// </summary>
    public static string CommonName(string subject)
    {
        // Text that does not parse as a distinguished name is returned unchanged instead of
        // throwing.
        try { return CommonName(new X500DistinguishedName(subject)); }
        catch (CryptographicException) { return subject; }
    }

    public static string? Organisation(X500DistinguishedName name) =>
        Attribute(name, "2.5.4.10");

    static string? Attribute(X500DistinguishedName name, string oid)
    {
        // Only single-valued RDNs are matched here, and the first match wins when an attribute
        // appears more than once.
        foreach (var rdn in name.EnumerateRelativeDistinguishedNames())
            if (!rdn.HasMultipleElements && rdn.GetSingleElementType().Value == oid)
                return rdn.GetSingleElementValue();
        return null;
    }

    /// <remarks>
    /// Each certificate's own <c>.ExportCertificatePem()</c>, concatenated.
    /// </remarks>
    public string ToPem() => string.Concat(Certificates.Select(c =>
        c.ExportCertificatePem() + '\n'));

    public static KvkCertificateSet FromPem(string pem)
    {
        // Null, empty or whitespace input returns the shared Empty set without reading anything.
        if (string.IsNullOrWhiteSpace(pem)) return Empty;
        var certificates = new List<X509Certificate2>();
        KvkCertificateReader.ReadPem(pem, certificates);
        return new KvkCertificateSet(certificates);
    }
}

/// <param name="ErrorArg">
/// The detail a per-certificate error was raised over.
/// </param>
/// <param name="Ignored">
/// PEM blocks that were not certificates.
/// </param>
public sealed record KvkCertificateReadResult(
    IReadOnlyList<X509Certificate2> Certificates, string? Error, string? ErrorArg,
    int Ignored)
{
    /// <summary>
    /// Ok depends only on Error; ignored non-certificate blocks do not make a read fail.
    /// </summary>
    public bool Ok => Error is null;
}
