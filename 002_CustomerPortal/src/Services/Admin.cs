/*
 * Issues and keeps the portal's TLS server certificate, signed by an internal CA whose certificate
 * and key are stored as files in one directory. EnsureServerCertificate reuses the stored PFX
 * while it has more than 30 days left and lists every name from HostNames; otherwise it calls
 * EnsureCa and signs a fresh certificate. EnsureCa reuses the stored CA only while more than 400
 * days remain, and generates a new one otherwise. Key material passes through Protect and
 * Unprotect, which use machine-scope DPAPI on Windows and leave bytes unchanged elsewhere.
 */
using CustomerPortal.Data;
using CustomerPortal.Services;
using Microsoft.EntityFrameworkCore;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CustomerPortal.Services;

public record CreatedInvitation(Invitation Invitation, string Token);

public record RedeemResult(bool Succeeded, AppUser? User, IReadOnlyList<string> Errors)
{
    /// <summary>
    /// Builds a failed result with no user; params lets callers pass any number of messages,
    /// including none.
    /// </summary>
    public static RedeemResult Fail(params string[] errors) => new(false, null, errors);
}

/// <summary>
/// The portal's internal TLS: an internal CA private key and server certificates signed by it.
/// </summary>
public static class InternalTls
{
    public const string CaCertificateFile = "internal-ca.crt";
    private const string CaKeyFile = "internal-ca.key.protected";
    private const string ServerFile = "internal-server.pfx.protected";

    private static readonly TimeSpan RenewBefore = TimeSpan.FromDays(30);

    /// <summary>
    /// The portal's server certificate, issued - and renewed before expiry - by the
    /// internal CA, stored encrypted at rest in <paramref name="directory"/>.
    /// </summary>
    public static X509Certificate2 EnsureServerCertificate(
        string directory,
        IEnumerable<string>? extraNames = null,
        DateTimeOffset? now = null)
    {
        var at = now ?? DateTimeOffset.UtcNow;
        Directory.CreateDirectory(directory);
        var serverPath = Path.Combine(directory, ServerFile);
        // Computed once because both the reuse check and the new certificate's SAN depend on the
        // same list.
        var names = HostNames(extraNames);

        if (File.Exists(serverPath))
        {
            var held = LoadPfx(Unprotect(File.ReadAllBytes(serverPath)));
            // Example: a held certificate expiring in 29 days fails the 30-day test and is
            // reissued. So is one whose SAN lacks an address the machine has gained since it was
            // issued.
            if (held.NotAfter.ToUniversalTime() - at.UtcDateTime > RenewBefore
                && CoversAll(held, names))
            {
                return held;
            }

            // The rejected certificate is disposed before a replacement is built.
            held.Dispose();
        }

        // The CA is loaded, or rolled over, only on this path, so a new CA appears only together
        // with a new server certificate.
        using var ca = EnsureCa(directory, at);
        using var key = RSA.Create(2048);

        var request = new CertificateRequest(
            "CN=CustomerPortal internal server",
            key,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        var san = new SubjectAlternativeNameBuilder();
        foreach (var name in names)
        {
            // IP literals go in as IP entries, so that CoversAll later finds them through
            // EnumerateIPAddresses.
            if (IPAddress.TryParse(name, out var ip))
                san.AddIpAddress(ip);
            else
                san.AddDnsName(name);
        }
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1")], false)); // serverAuth
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

        var serial = RandomNumberGenerator.GetBytes(16);
        // Clearing the top bit keeps the serial a positive DER integer.
        serial[0] &= 0x7F;

        // Validity starts five minutes back to absorb clock skew. It ends two years out unless the
        // CA expires sooner. Example: a CA with 500 days left caps the certificate at the CA's
        // NotAfter instead of about 730 days out.
        using var issued = request.Create(
            ca,
            at.AddMinutes(-5),
            at.AddYears(2) < ca.NotAfter ? at.AddYears(2) : new DateTimeOffset(ca.NotAfter),
            serial);
        using var withKey = issued.CopyWithPrivateKey(key);
        // The PFX has no password, so at rest it relies only on Protect.
        var pfx = withKey.Export(X509ContentType.Pfx);
        try
        {
            File.WriteAllBytes(serverPath, Protect(pfx));
            // Reloads from the same bytes, so the caller gets its own instance, independent of
            // issued and withKey, which are disposed on return.
            return LoadPfx(pfx);
        }
        finally
        {
            // Zeroes the plaintext PFX after both the write and the reload, including when either
            // throws.
            CryptographicOperations.ZeroMemory(pfx);
        }
    }

    /// <summary>The names the deployment must be able to reach the portal by.</summary>
    public static List<string> HostNames(IEnumerable<string>? extra = null)
    {
        var names = new List<string> { "localhost", "127.0.0.1", Environment.MachineName };
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up))
            {
                // Only IPv4, non-loopback addresses of interfaces that are up are added.
                names.AddRange(nic.GetIPProperties().UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork
                        && !IPAddress.IsLoopback(a.Address))
                    .Select(a => a.Address.ToString()));
            }
        }
        catch (NetworkInformationException) { }
        // If interface enumeration throws, the list keeps just the fixed names; caller extras are
        // appended in either case.
        names.AddRange(extra ?? []);
        // Blanks are dropped and names trimmed; the case-insensitive Distinct keeps the first
        // spelling of each name.
        return names.Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static X509Certificate2 EnsureCa(string directory, DateTimeOffset at)
    {
        var certPath = Path.Combine(directory, CaCertificateFile);
        var keyPath = Path.Combine(directory, CaKeyFile);

        if (File.Exists(certPath) && File.Exists(keyPath))
        {
            var held = X509CertificateLoader.LoadCertificateFromFile(certPath);
            // A CA with 400 days or fewer left is replaced. Example: at 399 days a new key and a
            // ten-year CA are generated.
            if (held.NotAfter.ToUniversalTime() - at.UtcDateTime > TimeSpan.FromDays(400))
            {
                // Loaded bare, then given its key again: the key file is what holds it.
                var loaded = RSA.Create();
                loaded.ImportPkcs8PrivateKey(Unprotect(File.ReadAllBytes(keyPath)), out _);
                // Disposes the bare certificate; the copy returned by CopyWithPrivateKey is a
                // separate instance.
                using (held)
                {
                    return held.CopyWithPrivateKey(loaded);
                }
            }
            held.Dispose();
        }

        using var key = RSA.Create(3072);
        var request = new CertificateRequest(
            $"CN=CustomerPortal internal CA ({Environment.MachineName})",
            key,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);
        // Marks it as a CA with path length 0, so certificates it signs cannot themselves act as
        // CAs.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

        var cert = request.CreateSelfSigned(at.AddMinutes(-5), at.AddYears(10));

        // The certificate is written as plain PEM; only the private key goes through Protect.
        File.WriteAllText(certPath, cert.ExportCertificatePem());
        var keyBytes = key.ExportPkcs8PrivateKey();
        try
        {
            File.WriteAllBytes(keyPath, Protect(keyBytes));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(keyBytes);
        }
        return cert;
    }

    private static bool CoversAll(X509Certificate2 certificate, List<string> names)
    {
        var san = certificate.Extensions.OfType<X509SubjectAlternativeNameExtension>().FirstOrDefault();
        if (san is null)
        {
            return false;
        }
        var held = san.EnumerateDnsNames().Concat(san.EnumerateIPAddresses().Select(ip => ip.ToString()))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Every wanted name must be present, while extra SAN entries are allowed; an empty list
        // passes.
        return names.All(held.Contains);
    }

    /// <summary>
    /// Off Windows, EphemeralKeySet keeps the private key in memory only; Windows uses the default
    /// key set.
    /// </summary>
    private static X509Certificate2 LoadPfx(byte[] pfx) =>
        X509CertificateLoader.LoadPkcs12(
            pfx,
            password: null,
            OperatingSystem.IsWindows()
                ? X509KeyStorageFlags.DefaultKeySet
                : X509KeyStorageFlags.EphemeralKeySet);

    /// <summary>
    /// On Windows both use DPAPI with local-machine scope; on other platforms bytes are written and
    /// read as they are.
    /// </summary>
    private static byte[] Protect(byte[] data) => OperatingSystem.IsWindows() ? ProtectWindows(data) : data;
    private static byte[] Unprotect(byte[] data) => OperatingSystem.IsWindows() ? UnprotectWindows(data) : data;

    [SupportedOSPlatform("windows")]
    private static byte[] ProtectWindows(byte[] data) =>
        System.Security.Cryptography.ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine);

    [SupportedOSPlatform("windows")]
    private static byte[] UnprotectWindows(byte[] data) =>
        System.Security.Cryptography.ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine);
}
