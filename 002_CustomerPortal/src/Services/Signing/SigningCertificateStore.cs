using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CustomerPortal.Data;
using CustomerPortal.Services.Branding;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Signing;

/// <summary>
/// Holds the key used to seal delivered documents and its certificate ID.
///
/// Three ways to get a key:
///
/// • Generated - this store creates a self-signed certificate and keeps its PKCS#12 file
///   protected by Data Protection. Sealing then needs no keyboard input from staff.
/// • Uploaded - a PKCS#12 file with the certificate and its private key, kept the same way.
/// • From Windows - the certificate (and its private key) live in the Windows certificate
///   store, usually a qualified certificate on a USB token. Only the thumbprint is kept in
///   the database, plus the token's PIN when the PIN is stored here. The private key never
///   moves.
///
/// Either way, only the active certificate seals new documents.
/// </summary>
public class SigningCertificateStore
{
    public const string TimestampUrlKey = "Signing:TimestampUrl";

    public const string DefaultTimestampUrl = "http://timestamp.digicert.com";

    private readonly AppDbContext db;
    private readonly IDataProtector _protector;
    private readonly IDataProtector _pinProtector;
    private readonly BrandingCache branding;
    private readonly AuditLog audit;
    private readonly TimeProvider clock;
    private readonly IWindowsCertificateStore _windows;

    // The certificate holds an RSA key and can outlive the portal, so it does not expire
    // quickly; replacing it too often would strand documents sealed with the old one.
    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(365 * 5);

    // Extended key usages meant for signing documents.
    private static readonly string[] DocumentSigningUsages =
        ["1.3.6.1.4.1.311.10.3.12", "1.2.840.113583.1.1.5", "1.3.6.1.5.5.7.3.36"];

    /// <summary>Upper bound for an uploaded PFX. A certificate chain is a few kilobytes.</summary>
    public const int MaxPfxBytes = 100 * 1024;

    // OID for "any extended usage". A cert that lists it and nothing sign-y is still usable.
    private const string EmailProtection = "1.3.6.1.5.5.7.3.4";
    /// <summary>
    /// EmailProtection and AnyExtendedKeyUsage count as acceptable, next to DocumentSigningUsages,
    /// for a certificate that is not qualified and carries an extended key usage list.
    /// </summary>
    private const string AnyExtendedKeyUsage = "2.5.29.37.0";

    /// <summary>Token PINs are short and numeric, but accept any printable PIN of plausible length.</summary>
    public const int MinPinLength = 4;

    public const int MaxPinLength = 64;

    public SigningCertificateStore(AppDbContext db, IDataProtectionProvider protection, BrandingCache branding, AuditLog audit, TimeProvider clock, IWindowsCertificateStore windows)
    {
        this.db = db;
        this.branding = branding;
        this.audit = audit;
        this.clock = clock;
        _windows = windows;
        _protector = protection.CreateProtector("CustomerPortal.SigningCertificate.v1");
        _pinProtector = protection.CreateProtector("CustomerPortal.SigningTokenPin.v1");
    }

    /// <summary>The active certificate record, or null until one exists.</summary>
    public Task<SigningCertificate?> GetActiveAsync(CancellationToken ct = default) =>
        db.SigningCertificates.AsNoTracking().SingleOrDefaultAsync(c => c.IsActive, ct);

    /// <summary>
    /// The certificate to seal with, ready to sign. When there is none yet (or the current one
    /// has expired), a new one is generated on the spot and becomes the active one, so a
    /// delivery never fails just because no one pressed the button first.
    /// </summary>
    public async Task<(SigningCertificate Record, SealingCertificate Seal)> LoadForSealingAsync(CancellationToken ct = default)
    {
        var record = await GetActiveAsync(ct);

        // A certificate chosen from Windows is never regenerated and never replaced silently:
        // it belongs to a qualified identity, and a new key would change who signs.
        var timestampUrl = await GetTimestampUrlAsync(ct);
        if (record?.Source == SigningCertificateSource.WindowsStore)
        {
            var fromWindows = OpenFromWindows(record);
            fromWindows.TimestampUrl = timestampUrl;
            return (record, fromWindows);
        }

        // The check uses the stored NotAfter, so a generated or uploaded certificate that has
        // expired is replaced by a freshly generated one; an expired uploaded certificate is
        // replaced silently in this path.
        if (record == null || record.NotAfter <= clock.GetUtcNow())
        {
            // The reason text ends up in the audit entry written by ActivateAsync.
            record = await GenerateAsync(record == null ? "first use" : "expired", ct);
        }

        var seal = Load(record);
        seal.TimestampUrl = timestampUrl;
        return (record, seal);
    }

    /// <summary>
    /// The public certificate as DER, so customers can check seals with their own tools.
    /// </summary>
    public async Task<(byte[] Der, string Thumbprint)?> ExportPublicAsync(CancellationToken ct = default)
    {
        var record = await GetActiveAsync(ct);
        if (record == null)
        {
            return null;
        }

        if (record.Source == SigningCertificateSource.WindowsStore)
        {
            using var opened = _windows.Open(record.Thumbprint, ParseLocation(record.StoreLocation));
            return opened == null ? null : (opened.Certificate.Export(X509ContentType.Cert), record.Thumbprint);
        }

        using var seal = Load(record);
        return (seal.Certificate.Export(X509ContentType.Cert), record.Thumbprint);
    }

    public async Task<SigningCertificate> GenerateAsync(string reason, CancellationToken ct = default)
    {
        var settings = (await branding.GetAsync(ct)).Settings;

        // The certificate is the portal's identity on seals, so it should be the organisation's,
        // not a technical project name like "CustomerPortal document signing".
        var organisation = (settings.CompanyName ?? settings.PortalName).Trim();

        var subject = new X500DistinguishedNameBuilder();
        // The common name is built from the full organisation and then shortened, so a long name
        // loses the " document signing" suffix first.
        subject.AddCommonName(Shorten($"{organisation} document signing"));
        subject.AddOrganizationName(Shorten(organisation));

        var now = clock.GetUtcNow();
        using var rsa = RSA.Create(3072);
        var request = new CertificateRequest(
            subject.Build(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        // CA:FALSE keeps the certificate from acting as an issuer; the key usages are what make
        // it acceptable for signatures rather than encryption or certificate signing.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));

        var usage = new OidCollection();
        foreach (var oid in DocumentSigningUsages)
        {
            usage.Add(new Oid(oid));
        }
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(usage, false));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

        // NotBefore is set five minutes back so a verifier whose clock runs slightly behind does
        // not see the certificate as not yet valid. Lifetime is 365 * 5 = 1,825 days, ignoring
        // leap days.
        using var certificate = request.CreateSelfSigned(now.AddMinutes(-5), now.Add(Lifetime));
        var pfx = certificate.Export(X509ContentType.Pfx);
        try
        {
            return await ActivateAsync(certificate, pfx, SigningCertificateSource.Generated, reason, ct);
        }
        finally
        {
            // The exported PFX holds the private key in the clear, so it is wiped once
            // ActivateAsync has protected its copy, even if saving fails.
            CryptographicOperations.ZeroMemory(pfx);
        }
    }

    /// <summary>
    /// Replace the signing certificate with one owned elsewhere (for example one issued under
    /// an eIDAS trust service for qualified seals). The previous certificate's record stays,
    /// without its key.
    /// </summary>
    public async Task<(SigningCertificate? Record, string? Error)> ImportAsync(byte[] pfx, string? password, CancellationToken ct = default)
    {
        // An empty array or anything over MaxPfxBytes (102,400 bytes) is refused before parsing,
        // so an oversized upload never reaches the PKCS#12 loader.
        if (pfx.Length == 0 || pfx.Length > MaxPfxBytes)
        {
            return (null, "Choose a .pfx or .p12 file with the certificate and its private key.");
        }

        X509Certificate2Collection contents;
        try
        {
            // Exportable is needed because the leaf is exported again as a new PFX below;
            // EphemeralKeySet keeps the uploaded key off disk during that step.
            contents = X509CertificateLoader.LoadPkcs12Collection(
                pfx, password, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
        }
        catch (CryptographicException)
        {
            return (null, "The file could not be opened. Check the password, and that it is a .pfx or .p12 file.");
        }

        try
        {
            var leaf = contents.Cast<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey);
            if (leaf == null)
            {
                return (null, "The file has no private key. Export the certificate with its private key.");
            }

            var now = clock.GetUtcNow();
            // Both bounds are checked in UTC; NotBefore in the future counts as invalid as well,
            // and a certificate that ends exactly now is already rejected because of the <=
            // comparison.
            if (leaf.NotAfter.ToUniversalTime() <= now.UtcDateTime || leaf.NotBefore.ToUniversalTime() > now.UtcDateTime)
            {
                return (null, "This certificate is not valid now (expired or not yet valid).");
            }

            var usage = leaf.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
            // A certificate with no key usage extension at all is accepted; only one that lists
            // usages without DigitalSignature or NonRepudiation is refused.
            if (usage != null && (usage.KeyUsages & (X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation)) == 0)
            {
                return (null, "This certificate may not be used for signatures.");
            }

            // Anything weaker should not be used for a document's lifetime.
            var strength = leaf.GetRSAPublicKey()?.KeySize >= 2048 || leaf.GetECDsaPublicKey() != null;
            if (!strength)
            {
                return (null, "The certificate's key is too weak. Use RSA of at least 2048 bits or ECDSA.");
            }

            // Keep the whole chain so the seals can be shown to lead to a trusted root, and so the
            // upstream certificate travels with every signature instead of having to be fetched.
            var protectedCopy = new X509Certificate2Collection(leaf);
            // Certificates without a private key are taken as the chain; a second keyed
            // certificate in the file is left out, so only the first keyed one is ever stored.
            protectedCopy.AddRange(contents.Cast<X509Certificate2>().Where(c => c != leaf && !c.HasPrivateKey).ToArray());

            var bytes = protectedCopy.Export(X509ContentType.Pfx);
            try
            {
                var record = await ActivateAsync(leaf, bytes, SigningCertificateSource.Uploaded, "uploaded", ct);
                return (record, null);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(bytes);
            }
        }
        finally
        {
            // Every loaded certificate is disposed here, including the leaf, which ActivateAsync
            // has already read; nothing from contents outlives this method.
            foreach (var certificate in contents)
            {
                certificate.Dispose();
            }
        }
    }

    private async Task<SigningCertificate> ActivateAsync(X509Certificate2 certificate, byte[]? pfx, SigningCertificateSource source, string reason, CancellationToken ct, StoreLocation? location = null)
    {
        // One active certificate. The unique index enforces this; retire the old row first so
        // the new one can take the slot in the same save.
        var current = await db.SigningCertificates.Where(c => c.IsActive).ToListAsync(ct);
        // Retired rows are changed in the same unit of work as the new row, so the single
        // SaveChangesAsync below either swaps the active certificate or leaves the old one active.
        foreach (var old in current)
        {
            old.IsActive = false;

            // PFX is required and must stay non-empty; '-' is not valid base64, so it can
            // never be mistaken for a key.
            old.ProtectedPfx = "-";
            // A stored PIN belongs to the token of the retired certificate, so it is dropped; a
            // newly chosen Windows certificate starts with no PIN until one is set again.
            old.ProtectedTokenPin = null;
        }

        var record = new SigningCertificate
        {
            Id = Guid.NewGuid(),
            Thumbprint = certificate.Thumbprint,
            Subject = certificate.Subject,
            Issuer = certificate.Issuer,
            NotBefore = certificate.NotBefore.ToUniversalTime(),
            NotAfter = certificate.NotAfter.ToUniversalTime(),
            Source = source,
            IsActive = true,
            CreatedAt = clock.GetUtcNow(),
            ProtectedPfx = pfx == null ? "" : Convert.ToBase64String(_protector.Protect(pfx)),
            StoreLocation = location?.ToString()
        };
        db.SigningCertificates.Add(record);

        audit.Add("signing.certificate_changed", null, "SigningCertificate", record.Thumbprint, new
        {
            source = source.ToString(),
            location = location?.ToString(),
            reason,
            record.Subject,
            record.Issuer,
            record.NotAfter,
            retired = current.Select(p => p.Thumbprint).ToList()
        });

        await db.SaveChangesAsync(ct);
        return record;
    }

    private SealingCertificate Load(SigningCertificate record)
    {
        // Unprotect throws CryptographicException when the Data Protection keys that sealed this
        // row are not available, for example on another machine with a separate key ring; callers
        // see that exception.
        var pfx = _protector.Unprotect(Convert.FromBase64String(record.ProtectedPfx));
        try
        {
            // No password here, because the PFX written by GenerateAsync and ImportAsync is
            // exported without one. EphemeralKeySet keeps the private key in memory instead of
            // writing it to a key container on disk.
            var contents = X509CertificateLoader.LoadPkcs12Collection(pfx, null, X509KeyStorageFlags.EphemeralKeySet);
            // First, not FirstOrDefault: every stored PFX was built with its keyed leaf, so a
            // missing key means the data is unreadable and an exception is the intended outcome.
            var leaf = contents.Cast<X509Certificate2>().First(c => c.HasPrivateKey);
            var chain = new X509Certificate2Collection(contents.Cast<X509Certificate2>().Where(c => c != leaf).ToArray());

            // The leaf and chain are handed over to SealingCertificate, so the caller disposes
            // them through it; the temporary collection is not disposed here.
            return new SealingCertificate(leaf, chain, false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pfx);
        }
    }

    public bool WindowsStoresSupported => _windows.IsSupported;

    /// <summary>
    /// Certificates from the Windows stores that this portal could seal with; expired ones are
    /// included but marked. Empty off Windows.
    /// </summary>
    public IReadOnlyList<WindowsCertificateChoice> ListWindowsCertificates()
    {
        if (!_windows.IsSupported)
        {
            return Array.Empty<WindowsCertificateChoice>();
        }

        var now = clock.GetUtcNow();
        var found = new List<WindowsCertificateChoice>();
        foreach (var location in new[] { StoreLocation.LocalMachine, StoreLocation.CurrentUser })
        {
            foreach (var certificate in _windows.List(location))
            {
                using (certificate)
                {
                    var choice = Describe(certificate, location, now);
                    if (choice != null)
                    {
                        found.Add(choice);
                    }
                }
            }
        }

        // Qualified certificates first, then the rest; within each, valid before expired,
        // then alphabetical.
        return found
            .OrderByDescending(c => c.Qualified.Qualified).ThenBy(c => c.Expired).ThenBy(c => c.Subject, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// What a candidate certificate needs to offer before it is worth listing: a private key,
    /// no key usage that rules out signing, and an RSA or ECDSA key. Null when it is out.
    /// </summary>
    public static WindowsCertificateChoice? Describe(X509Certificate2 certificate, StoreLocation location, DateTimeOffset now)
    {
        if (!certificate.HasPrivateKey)
        {
            return null;
        }

        var usage = certificate.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
        if (usage != null && (usage.KeyUsages & (X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation)) == 0)
        {
            return null;
        }

        var qualified = QualifiedCertificate.Read(certificate);

        // A certificate that is not qualified and lists extended usages must name one that
        // fits signing, or it is left out.
        if (!qualified.Qualified && certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault() is { } eku)
        {
            var any = eku.EnhancedKeyUsages.Cast<Oid>().Any(o => o.Value is { } value
                && (DocumentSigningUsages.Contains(value) || value == EmailProtection || value == AnyExtendedKeyUsage));
            if (!any)
            {
                return null;
            }
        }

        var algorithm = certificate.GetRSAPublicKey() is { } rsa ? $"RSA {rsa.KeySize}"
            : certificate.GetECDsaPublicKey() is { } ec ? $"ECDSA {ec.KeySize}"
            : null;
        if (algorithm == null)
        {
            return null;
        }

        // Expired is true for certificates not yet valid too, matching the wording shown to staff
        // when they are rejected.
        var expired = certificate.NotAfter.ToUniversalTime() <= now.UtcDateTime || certificate.NotBefore.ToUniversalTime() > now.UtcDateTime;
        return new WindowsCertificateChoice(
            certificate.Thumbprint,
            location,
            certificate.Subject,
            certificate.Issuer,
            certificate.NotBefore.ToUniversalTime(),
            certificate.NotAfter.ToUniversalTime(),
            algorithm,
            qualified,
            !qualified.Qualified && LooksLikeAatl(certificate.Issuer),
            expired);
    }

    /// <summary>
    /// Whether an issuer's name mentions AATL. Advisory only.
    /// </summary>
    public static bool LooksLikeAatl(string issuer) =>
        System.Text.RegularExpressions.Regex.IsMatch(issuer, @"\bAATL\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Use a certificate from Windows as the signing certificate. Its private key is never
    /// copied and the stores are never written; deleting it there does stop future sealing.
    /// </summary>
    public async Task<(SigningCertificate? Record, string? Error)> SelectWindowsCertificateAsync(string thumbprint, StoreLocation location, CancellationToken ct = default)
    {
        if (!_windows.IsSupported)
        {
            return (null, "Certificates from Windows can only be chosen when the portal runs on Windows.");
        }

        var wanted = (thumbprint ?? "").Trim();
        // The list is rebuilt from the stores rather than trusting the posted thumbprint, so only
        // a certificate that passes Describe can be chosen. The thumbprint match ignores case, and
        // a null thumbprint becomes an empty one, which matches nothing.
        var choice = ListWindowsCertificates().FirstOrDefault(c => c.Location == location && string.Equals(c.Thumbprint, wanted, StringComparison.OrdinalIgnoreCase));
        if (choice == null)
        {
            return (null, "That certificate is no longer in the list. Check that the USB token is plugged in, and choose again.");
        }

        if (choice.Expired)
        {
            return (null, "This certificate is not valid now (expired or not yet valid).");
        }

        var current = await GetActiveAsync(ct);
        // Choosing the certificate that is already active returns it unchanged, so no audit entry
        // is written and its stored PIN is kept.
        if (current?.Source == SigningCertificateSource.WindowsStore
            && current.StoreLocation == location.ToString()
            && string.Equals(current.Thumbprint, choice.Thumbprint, StringComparison.OrdinalIgnoreCase))
        {
            return (current, null);
        }

        // The certificate is opened again because it can disappear between listing and selection,
        // for example when a token is pulled.
        using var opened = _windows.Open(choice.Thumbprint, location);
        if (opened == null)
        {
            return (null, "That certificate is no longer in the list. Check that the USB token is plugged in, and choose again.");
        }

        var record = await ActivateAsync(opened.Certificate, null, SigningCertificateSource.WindowsStore, "chosen from Windows", ct, location);
        return (record, null);
    }

    /// <summary>Is a PIN stored for the active Windows certificate's token?</summary>
    public static bool HasTokenPin(SigningCertificate? record) => !string.IsNullOrEmpty(record?.ProtectedTokenPin);

    /// <summary>
    /// Store the token's PIN, protected by Data Protection, so delivering does not stop on a
    /// password dialog.
    /// </summary>
    public async Task<string?> SetTokenPinAsync(string? pin, CancellationToken ct = default)
    {
        var current = await db.SigningCertificates.SingleOrDefaultAsync(c => c.IsActive, ct);
        if (current == null || current.Source != SigningCertificateSource.WindowsStore)
        {
            return "Choose a certificate from Windows first; a PIN is only needed for a USB token.";
        }

        // Any control character is rejected, so tabs and line breaks cannot end up in the PIN
        // passed to the token.
        if (string.IsNullOrEmpty(pin) || pin.Length < MinPinLength || pin.Length > MaxPinLength || pin.Any(char.IsControl))
        {
            return $"Enter the token's PIN: {MinPinLength} to {MaxPinLength} characters.";
        }

        var bytes = System.Text.Encoding.UTF8.GetBytes(pin);
        try
        {
            // A separate protector purpose keeps PIN payloads from being unprotected with the
            // certificate protector and the reverse.
            current.ProtectedTokenPin = Convert.ToBase64String(_pinProtector.Protect(bytes));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }

        audit.Add("signing.token_pin_set", null, "SigningCertificate", current.Thumbprint, null);
        // ClearTokenPinAsync does nothing, and writes no audit entry, when no PIN is stored.
        await db.SaveChangesAsync(ct);
        return null;
    }

    public async Task ClearTokenPinAsync(string? reason, CancellationToken ct = default)
    {
        var current = await db.SigningCertificates.SingleOrDefaultAsync(c => c.IsActive, ct);
        if (current?.ProtectedTokenPin == null)
        {
            return;
        }

        current.ProtectedTokenPin = null;
        audit.Add("signing.token_pin_cleared", null, "SigningCertificate", current.Thumbprint, new { reason });
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Open the active Windows-backed certificate and its private key, so the settings page can
    /// tell, before a delivery needs the certificate, whether the token is plugged in and the
    /// key can be reached.
    /// </summary>
    public async Task<TokenCheck?> CheckTokenAsync(CancellationToken ct = default)
    {
        var record = await GetActiveAsync(ct);
        if (record == null || record.Source != SigningCertificateSource.WindowsStore)
        {
            return null;
        }

        SealingCertificate? opened;
        try
        {
            opened = _windows.Open(record.Thumbprint, ParseLocation(record.StoreLocation));
        }
        catch (CryptographicException exception)
        {
            var failure = TokenErrors.Classify(exception.HResult);
            return new TokenCheck(record, failure == TokenFailure.Other ? TokenFailure.Other : TokenFailure.Locked, HasTokenPin(record));
        }

        using var certificate = opened;
        if (certificate == null)
        {
            return new TokenCheck(record, TokenFailure.NotFound, HasTokenPin(record));
        }

        try
        {
            // Touch the key only to see that it opens.
            using var key = (AsymmetricAlgorithm?)certificate.Certificate.GetRSAPrivateKey() ?? certificate.Certificate.GetECDsaPrivateKey();
            if (key == null)
            {
                return new TokenCheck(record, TokenFailure.NotFound, HasTokenPin(record));
            }

            // Reading KeySize makes the provider actually open the key, which is where a locked or
            // missing token raises its CryptographicException.
            _ = key.KeySize;
        }
        catch (CryptographicException exception)
        {
            var failure = TokenErrors.Classify(exception.HResult);
            // Any classified failure other than Other is reported as Locked, so the settings page
            // only ever sees NotFound, Locked or Other from this check, never a finer category
            // that Classify might return.
            return new TokenCheck(record, failure == TokenFailure.Other ? TokenFailure.Other : TokenFailure.Locked, HasTokenPin(record));
        }

        return new TokenCheck(record, null, HasTokenPin(record));
    }

    private SealingCertificate OpenFromWindows(SigningCertificate record)
    {
        if (!_windows.IsSupported)
        {
            throw new SealingUnavailableException("The chosen certificate is in a Windows certificate store, but the portal does not run on Windows now. An owner must choose another certificate under Settings > Signing.");
        }

        // Windows certificates are never regenerated, so expiry stops sealing with an error
        // instead of falling back.
        if (record.NotAfter <= clock.GetUtcNow())
        {
            throw new SealingUnavailableException("The certificate on the USB token has expired. Install the new certificate from your provider and choose it under Settings > Signing. The portal does not seal with another certificate.");
        }

        SealingCertificate? certificate;
        try
        {
            certificate = _windows.Open(record.Thumbprint, ParseLocation(record.StoreLocation));
        }
        catch (CryptographicException exception)
        {
            // A removed token, an unplugged reader, or a key the service account may not use.
            throw TokenErrors.ToStaffError(TokenErrors.Classify(exception.HResult));
        }

        if (certificate == null)
        {
            throw TokenErrors.ToStaffError(TokenFailure.NotFound);
        }

        var protectedPin = record.ProtectedTokenPin;
        if (!string.IsNullOrEmpty(protectedPin))
        {
            byte[] bytes;
            try
            {
                bytes = _pinProtector.Unprotect(Convert.FromBase64String(protectedPin));
            }
            catch (CryptographicException)
            {
                // The opened certificate is not returned on this path, so it is disposed here
                // before the error.
                certificate.Dispose();
                throw new SealingUnavailableException("The saved token PIN can't be read on this PC. An owner must enter the PIN again under Settings > Signing.");
            }

            certificate.TokenPin = System.Text.Encoding.UTF8.GetString(bytes);
            // The PIN bytes are wiped once copied into a string; the string itself cannot be
            // wiped.
            CryptographicOperations.ZeroMemory(bytes);
        }

        return certificate;
    }

    /// <summary>
    /// Anything other than the exact text "CurrentUser", including null, means LocalMachine.
    /// </summary>
    public static StoreLocation ParseLocation(string? value) =>
        string.Equals(value, nameof(StoreLocation.CurrentUser), StringComparison.Ordinal)
            ? StoreLocation.CurrentUser
            : StoreLocation.LocalMachine;

    /// <summary>The RFC 3161 timestamp server, or null when stamping is off.</summary>
    public async Task<Uri?> GetTimestampUrlAsync(CancellationToken ct = default)
    {
        var setting = await db.Settings.AsNoTracking().SingleOrDefaultAsync(s => s.Key == TimestampUrlKey, ct);
        // A missing setting means the default server; a stored empty value fails TryCreate and
        // yields null, which turns stamping off. Only http and https are accepted.
        return Uri.TryCreate(setting == null ? TimestampAuthority.DefaultUrl : setting.Value, UriKind.Absolute, out var uri)
               && (uri.Scheme == "http" || uri.Scheme == "https")
            ? uri
            : null;
    }

    /// <summary>
    /// An empty value turns timestamping off rather than falling back to the default, so a
    /// deployment with no outbound web access can be set that way deliberately.
    /// </summary>
    public async Task SetTimestampUrlAsync(string? value, Guid byUserId, CancellationToken ct = default)
    {
        var setting = await db.Settings.SingleOrDefaultAsync(s => s.Key == TimestampUrlKey, ct);
        if (setting == null)
        {
            db.Settings.Add(setting = new Setting { Key = TimestampUrlKey });
        }

        // This only changes tracked state; the caller must save the context for the value to
        // persist.
        setting.Value = string.IsNullOrWhiteSpace(value) ? "" : value.Trim();
        setting.UpdatedAt = clock.GetUtcNow();
        setting.UpdatedByUserId = byUserId;
    }

    public static bool IsValidTimestampUrl(string? value) =>
        string.IsNullOrWhiteSpace(value)
        || (Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https"
            && uri.UserInfo.Length == 0);

    /// <summary>
    /// Cut to 60 characters, then trimmed so a cut that lands after a space leaves no trailing
    /// blank; a 70-character name yields at most 60.
    /// </summary>
    private static string Shorten(string value) => value.Length <= 60 ? value : value[..60].Trim();
}
