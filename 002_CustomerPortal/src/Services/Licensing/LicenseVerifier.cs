using System.Reflection;
using System.Security.Cryptography;

namespace CustomerPortal.Services.Licensing;

/// <summary>Checks a license's signature with the public key compiled
/// into this assembly.
///
/// <para>The key can only verify, never sign, so shipping it in every
/// install is safe. The private key stays with whoever is issuing
/// licenses. That is what makes licenses unforgeable offline: holding an
/// install's files is not enough, because the thing that would make a key
/// is elsewhere.</para></summary>
public sealed class LicenseVerifier
{
    private const string ResourceName = "CustomerPortal.license-public-key.pem";

    public LicenseVerifier(ECDsa? publicKey)
    {
        PublicKey = publicKey;
    }

    /// <summary>False only in a build that found no key - which means
    /// no key verifies there; "fall back to the default" must never
    /// silently become "unlock everything".</summary>
    public bool HasPublicKey => PublicKey is not null;

    public ECDsa? PublicKey { get; }

    public static LicenseVerifier FromEmbeddedKey()
    {
        var assembly = typeof(LicenseVerifier).Assembly;
        using var stream = assembly.GetManifestResourceStream(ResourceName);
        if (stream is null)
        {
            // A missing resource yields a verifier with no key. Every Verify call then fails, and
            // HasPublicKey reports false.
            return new LicenseVerifier(null);
        }

        using var reader = new StreamReader(stream);
        var ecdsa = ECDsa.Create();
        // ImportFromPem takes unencrypted PEM only - and this is the
        // public half, which is what belongs compiled into the assembly.
        ecdsa.ImportFromPem(reader.ReadToEnd());
        // Any curve other than 256 bits stops startup with an exception, instead of leaving the
        // portal quietly refusing every key.
        if (ecdsa.KeySize != 256)
        {
            throw new InvalidOperationException("licensing/license-public-key.pem is not an ECDSA P-256 public key.");
        }

        return new LicenseVerifier(ecdsa);
    }

    /// <summary>
    /// The error text is meant to be shown to the customer as it stands.
    /// </summary>
    public LicenseData? Verify(string? key, out string? error) => LicenseKey.Verify(key, PublicKey, out error);
}
