using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace CustomerPortal.Services.Kvk.Dataservice;

/// <summary>
/// Whether the portal accepts the certificate the Dataservice presents. The
/// certificates KVK publishes are a set — the identity certificate, its
/// intermediates, and the roots — so a chain which ends at one of them is
/// accepted whether or not the server sends the whole chain, and one which ends
/// at any other root is refused.
///
/// Revocation is not checked, and no certificates are downloaded while a chain
/// is built.
/// </summary>
public static class KvkServerTrust
{
    public const string KvkOrganisation = "Kamer van Koophandel";

    /// <summary>
    /// Whether the connection's certificate is accepted. Without errors it is; a
    /// chain failure alone is accepted only when the certificate chains to the
    /// uploaded KVK certificates; any other error is refused.
    /// </summary>
    public static bool AcceptServer(X509Certificate2? server, SslPolicyErrors errors,
        KvkCertificateSet set, DateTimeOffset? at = null)
    {
        if (errors == SslPolicyErrors.None)
            return true;
        // Any error besides a chain error, such as a name mismatch, is refused even when the set
        // would build the chain.
        if (server is null || errors != SslPolicyErrors.RemoteCertificateChainErrors || set.IsEmpty)
            return false;

        return BuildsWithSet(server, set, at);
    }

    /// <summary>
    /// Whether <paramref name="certificate"/> reaches a certificate which KVK
    /// published, with the uploaded certificates other than the certificate
    /// itself as extras and the set's roots as the trust anchors.
    /// </summary>
    public static bool BuildsWithSet(X509Certificate2 certificate, KvkCertificateSet set,
        DateTimeOffset? at = null)
    {
        // The set's roots are the trust anchors.
        var roots = set.Roots.ToList();
        using X509Chain chain = NewChain(at);
        // Raw bytes are compared rather than thumbprints, so only an identical encoding is
        // removed.
        chain.ChainPolicy.ExtraStore.AddRange(set.Certificates
            // The certificate itself is left out of the extras, so it is never
            // chosen as an intermediate of its own chain.
            .Where(c => !c.RawData.SequenceEqual(certificate.RawData))
            .ToArray());
        // With no roots in the set, the chain is built against the machine's own roots, with the
        // set only as intermediates.
        if (roots.Count > 0)
        {
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.AddRange(roots.ToArray());
        }
        return chain.Build(certificate);
    }

    /// <summary>
    /// Whether the certificate chains to a root the machine already trusts, with
    /// the set's intermediates as extras. Kept apart from
    /// <see cref="BuildsWithSet"/>, which trusts the set's roots instead.
    /// </summary>
    public static bool BuildsWithSystem(X509Certificate2 certificate, KvkCertificateSet set,
        DateTimeOffset? at = null)
    {
        using X509Chain chain = NewChain(at);
        chain.ChainPolicy.ExtraStore.AddRange(set.Intermediates.ToArray());
        return chain.Build(certificate);
    }

    private static X509Chain NewChain(DateTimeOffset? at)
    {
        var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // Only certificates already on the machine or in the extras can complete a chain.
        chain.ChainPolicy.DisableCertificateDownloads = true;
        if (at is { } moment)
        {
            chain.ChainPolicy.VerificationTime = moment.UtcDateTime;
            // A fixed time keeps expiry checks repeatable; without one, the current time is used.
            chain.ChainPolicy.VerificationTimeIgnored = false;
        }
        return chain;
    }

    /// <summary>
    /// Why <paramref name="signer"/> is not a KVK certificate, as text to add to a
    /// message about the response's signature — or null when it is. A signer which
    /// is one of the set's server certificates is accepted; otherwise it must be
    /// KVK's and its chain must reach a trusted root.
    /// </summary>
    public static string? SignerProblem(X509Certificate2 signer, KvkCertificateSet set, DateTimeOffset now)
    {
        // A signer which is one of the uploaded server certificates is accepted.
        if (set.Servers.Any(c => c.RawData.SequenceEqual(signer.RawData)))
            return null;

        // The holder's name is the one thing the certificate can say about who it
        // signs for, and KVK signs with its own; a certificate from another
        // organisation is refused whatever chain it brings with it.
        string organisation = KvkCertificateSet.Organisation(signer.SubjectName)?.Trim() ?? "";
        // Compared ignoring case and surrounding spaces; a missing O gives an empty string and is
        // refused.
        if (!string.Equals(organisation, KvkOrganisation, StringComparison.OrdinalIgnoreCase))
            return "the signer's organisation (O) is not " + KvkOrganisation;

        // The chain is accepted when it reaches a root the machine trusts, or one
        // of the uploaded roots.
        if (BuildsWithSystem(signer, set, now) || (!set.IsEmpty && BuildsWithSet(signer, set, now)))
            return null;

        return "the signer's certificate does not chain to a trusted root" +
               (set.IsEmpty ? " (no KVK certificates uploaded)" : "");
    }
}
