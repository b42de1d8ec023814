using System.Globalization;
using System.Security.Cryptography.X509Certificates;

namespace CustomerPortal.Services.Kvk.Dataservice;

/// <summary>One thing an administrator should <b>see, beforehand</b>, about an integration certificate — and why.</summary>
public sealed record CertText(string Text, string? Arg = null);

/// <summary>Everything about an integration certificate that is worth seeing before KVK sees it (requirement 2).</summary>
/// <remarks>
/// A certificate KVK rejects — a wildcard certificate, a 2 048-bit key, an expired certificate — is shown with its problems
/// next to the certificate.
/// </remarks>
public sealed record KvkCertificateInfo(
    string Thumbprint,
    string Subject,
    string Issuer,
    DateTimeOffset NotBefore,
    DateTimeOffset NotAfter,
    int KeySize,
    bool HasPrivateKey,
    List<CertText> Problems,
    List<CertText> Notes)
{
    /// <summary>Whether the certificate has no problems.</summary>
    public bool Usable => Problems.Count == 0;
}

/// <summary>Checks a certificate on the points KVK rejects it on — and the points worth a note (requirement 2).</summary>
public static class KvkCertificateCheck
{
    /// <summary>KVK asks for at least an RSA key of 4 096 bits (requirement 2).</summary>
    public const int MinimumKeySize = 4096;

    /// <summary>No private key — the certificate cannot sign the call.</summary>
    public const string NoPrivateKey = "The certificate has no private key. Choose the certificate with its private key (a .pfx file, or a certificate installed with its key).";
    /// <summary>Not an RSA certificate — KVK asks for an RSA key.</summary>
    public const string NotRsa = "The key is not an RSA key. KVK asks for an RSA key of 4096 bits.";
    /// <summary>Test: a key below 4 096 bits is rejected.</summary>
    public const string KeyTooSmall = "The key is {0} bits. KVK asks for an RSA key of at least 4096 bits.";
    /// <summary>Test: a wildcard (*.) certificate is refused.</summary>
    public const string Wildcard = "This is a wildcard certificate (*.). KVK does not accept wildcard certificates.";
    /// <summary>Test: an expired certificate.</summary>
    public const string Expired = "The certificate expired on {0}.";
    /// <summary>Test: a certificate that is not yet valid.</summary>
    public const string NotYetValid = "The certificate is valid from {0} only.";
    /// <summary>Test: the signature algorithm is not SHA-256.</summary>
    public const string NotSha256 = "The certificate is not signed with SHA-256. KVK asks for SHA-256.";
    /// <summary>Test: the production environment asks for a PKIoverheid certificate.</summary>
    public const string NotPkiOverheid = "The issuer does not look like PKIoverheid. KVK's production environment asks for a PKIoverheid certificate.";

    /// <summary>A thumbprint without spaces or separators — the form in which the certificate store and the service compare it.</summary>
    public static string CleanThumbprint(string thumbprint) =>
        new(thumbprint.Where(Uri.IsHexDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>All the points KVK rejects the certificate on — and the notes worth knowing.</summary>
    /// <param name="certificate">The certificate, with its private key.</param>
    /// <param name="now">Now — injected, so the test is reproducible.</param>
    /// <param name="production">Whether the environment is production — the PKIoverheid test only applies there.</param>
    public static KvkCertificateInfo Check(X509Certificate2 certificate, DateTimeOffset now, bool production)
    {
        var problems = new List<CertText>();
        var notes = new List<CertText>();

        var keySize = 0;
        // GetRSAPublicKey returns null for a non-RSA key, which is reported as NotRsa with keySize
        // left at 0.
        using (var key = certificate.GetRSAPublicKey())
        {
            if (key is null) problems.Add(new(NotRsa));
            else
            {
                keySize = key.KeySize;
                // A 2048-bit key gives the argument "2048", formatted with the invariant culture
                // so that no digit grouping appears.
                if (keySize < MinimumKeySize)
                    problems.Add(new(KeyTooSmall, keySize.ToString(CultureInfo.InvariantCulture)));
            }
        }

        // The key-size check above reads only the public key, so the private key is checked on its
        // own.
        if (!certificate.HasPrivateKey) problems.Add(new(NoPrivateKey));
        if (IsWildcard(certificate)) problems.Add(new(Wildcard));

        // The store's dates are local times; converting them to UTC with offset zero lets them
        // compare against now whatever the server's time zone.
        var notBefore = new DateTimeOffset(certificate.NotBefore.ToUniversalTime(), TimeSpan.Zero);
        var notAfter = new DateTimeOffset(certificate.NotAfter.ToUniversalTime(), TimeSpan.Zero);
        // Expiry counts from the exact moment: notAfter equal to now is already expired. Only one
        // of expired and not-yet-valid is reported.
        if (notAfter <= now) problems.Add(new(Expired, notAfter.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        else if (notBefore > now) problems.Add(new(NotYetValid, notBefore.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));

        var algorithm = certificate.SignatureAlgorithm.Value;
        // Both OIDs are accepted as SHA-256 signatures; any other algorithm is only a note, so it
        // does not make the certificate unusable.
        if (algorithm != "1.2.840.113549.1.1.11" /*sha256RSA*/ && algorithm != "1.2.840.113549.1.1.10" /*RSASSA-PSS*/)
            notes.Add(new(NotSha256));

        // Outside production the issuer is not checked, so test certificates from other
        // authorities give no note.
        if (production && !LooksLikePkiOverheid(certificate)) notes.Add(new(NotPkiOverheid));

        return new KvkCertificateInfo(certificate.Thumbprint, certificate.Subject, certificate.Issuer,
            notBefore, notAfter, keySize, certificate.HasPrivateKey, problems, notes);
    }

    /// <summary>Whether the certificate is a wildcard certificate (*. or *.domain — among the Subject Alternative Names as well).</summary>
    public static bool IsWildcard(X509Certificate2 certificate)
    {
        // The subject name and the DNS name are both checked, and a missing name counts as no
        // wildcard.
        if ((certificate.GetNameInfo(X509NameType.SimpleName, false)?.StartsWith('*') ?? false)
            || (certificate.GetNameInfo(X509NameType.DnsName, false)?.StartsWith('*') ?? false))
            return true;

        // A subject without a wildcard can still carry one in its Subject Alternative Names.
        foreach (var extension in certificate.Extensions)
        {
            if (extension is X509SubjectAlternativeNameExtension san
                && san.EnumerateDnsNames().Any(n => n.StartsWith('*')))
                return true;
        }

        return false;
    }

    /// <summary>Whether the issuer is a PKIoverheid (Dutch government) certificate authority.</summary>
    private static bool LooksLikePkiOverheid(X509Certificate2 certificate) =>
        certificate.Issuer.Contains("PKIoverheid", StringComparison.OrdinalIgnoreCase)
        || certificate.Issuer.Contains("Staat der Nederlanden", StringComparison.OrdinalIgnoreCase)
        || certificate.Issuer.Contains("PKI Overheid", StringComparison.OrdinalIgnoreCase);

    /// <summary>The certificate exported as PEM with CRLF line endings — and its file name: organisation, date.</summary>
    /// <param name="certificate">The integration certificate — its public part is exported.</param>
    /// <param name="organisation">The organisation's name — part of the file name.</param>
    /// <param name="date">The day the file is generated — part of the file name.</param>
    public static (string FileName, string Content) PublicKeyFile(X509Certificate2 certificate, string organisation, DateOnly date)
    {
        // Characters that are invalid in file names, plus slash, colon and backslash on every OS,
        // become spaces; a null organisation becomes empty.
        var safe = new string((organisation ?? "").Trim()
            .Select(c => Path.GetInvalidFileNameChars().Contains(c) || c is '/' or ':' or '\\' ? ' ' : c).ToArray()).Trim();
        // An empty or all-invalid name falls back to a fixed name, so the file name never begins
        // with the dash.
        if (safe.Length == 0) safe = "Organisatie";
        // The name is capped at 80 characters, then trimmed again in case the cut ends on a space.
        if (safe.Length > 80) safe = safe[..80].Trim();

        // Line endings are first reduced to LF and then widened to CRLF, so existing CRLF does not
        // become CR CR LF.
        var pem = certificate.ExportCertificatePem().Replace("\r\n", "\n").Replace("\n", "\r\n");
        return ($"{safe}-{date:yyyyMMdd}.txt", pem + "\r\n");
    }

    /// <summary>Parses a .pfx file with its private key.</summary>
    /// <remarks>
    /// On Microsoft Windows the key is stored in the machine key set, so the account the service runs under can read it;
    /// elsewhere the key is kept in memory only.
    /// </remarks>
    public static X509Certificate2 LoadPfx(byte[] pfx, string password) =>
        X509CertificateLoader.LoadPkcs12(pfx, password,
            OperatingSystem.IsWindows()
                ? X509KeyStorageFlags.MachineKeySet
                : X509KeyStorageFlags.EphemeralKeySet);
}
