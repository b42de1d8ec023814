using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace CustomerPortal.Services.Signing;

/// <summary>
/// The certificate store on the portal's own PC: CurrentUser\My and LocalMachine\My.
/// </summary>
public sealed class WindowsCertificateStore(ILogger<WindowsCertificateStore> logger) : IWindowsCertificateStore
{
    /// <summary>
    /// False on any other platform; List and Open then return empty and null rather than touching a
    /// store.
    /// </summary>
    public bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>
    /// Returns every certificate in the location's My store, with or without a private key; the
    /// caller owns and disposes them.
    /// </summary>
    public IReadOnlyList<X509Certificate2> List(StoreLocation location)
    {
        if (!OperatingSystem.IsWindows()) return [];

        try
        {
            using var store = new X509Store(StoreName.My, location);
            // OpenExistingOnly means a missing store fails here instead of being created, and the
            // catch turns that into an empty list.
            store.Open(OpenFlags.OpenExistingOnly);
            return store.Certificates.Cast<X509Certificate2>().ToList();
        }
        catch (CryptographicException ex)
        {
            logger.LogInformation("The certificate store {Location}\\My could not be opened ({Code:X8}).",
                location, ex.HResult);
            return [];
        }
    }

    public SealingCertificate? Open(string thumbprint, StoreLocation location)
    {
        if (!OperatingSystem.IsWindows()) return null;

        X509Certificate2Collection found;
        try
        {
            using var store = new X509Store(StoreName.My, location);
            store.Open(OpenFlags.OpenExistingOnly);
            found = store.Certificates;
        }
        catch (CryptographicException)
        {
            return null;
        }

        // Every certificate the store handed out is disposed here except the answer, which goes to the caller.
        X509Certificate2? match = null;
        foreach (var certificate in found)
        {
            // Only the first certificate with a private key and a matching thumbprint is kept; a
            // later duplicate is disposed like the rest.
            if (match is null && certificate.HasPrivateKey
                && string.Equals(certificate.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase))
            {
                match = certificate;
                continue;
            }

            certificate.Dispose();
        }

        // Null when no certificate matched or the store could not be opened.
        return match is null ? null : new SealingCertificate(match, ChainOf(match), fromWindowsStore: true);
    }

    // The certificates above the leaf, as far as the chain could be built. Revocation is not checked.
    // A self-issued certificate carries no chain.
    private static X509Certificate2Collection ChainOf(X509Certificate2 leaf)
    {
        var chain = new X509Certificate2Collection();
        using var built = new X509Chain();
        built.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // AllFlags lets Build walk as far as it can even through untrusted or expired links, so
        // the result is never used as proof of trust.
        built.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
        built.Build(leaf);
        // Skip(1) drops the leaf itself; each copy is loaded from its raw bytes so it outlives the
        // chain being disposed.
        foreach (var element in built.ChainElements.Skip(1)) chain.Add(X509CertificateLoader.LoadCertificate(element.Certificate.RawData));
        return chain;
    }
}
