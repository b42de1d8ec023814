/*
 * Seals a PDF with the portal's own certificate. SealAsync loads the certificate, opens its
 * private key (applying the token PIN when one is stored), opens the PDF for modification and
 * gives a CmsPdfSigner to the PDF library's signature handler. During the save, the library asks
 * that signer how many bytes to reserve and then for the CMS blob over the file. The signer builds
 * a detached CMS signature and, when a timestamp URL is known, attaches a token from that server.
 * Network, reply and timeout failures of the timestamp don't stop sealing; they come back through
 * SealResult.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Signatures;

namespace CustomerPortal.Services.Signing;

/// <summary>
/// Presses the seal on a PDF itself, using the certificate and token PIN the portal holds.
/// The seal is a detached PKCS#7 over the file, carrying the signing-certificate-v2 attribute
/// and, when a timestamp server is known, an RFC 3161 timestamp.
/// </summary>
public class PortalDocumentSealer : IDocumentSealer
{
    /// <summary>
    /// Name passed to IHttpClientFactory for the client the timestamp request is posted with.
    /// </summary>
    public const string TimestampHttpClientName = "signing-timestamp";

    private readonly SigningCertificateStore _certificates;
    private readonly ITokenPinApplier _pins;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<PortalDocumentSealer> _logger;

    public PortalDocumentSealer(
        SigningCertificateStore certificates,
        ITokenPinApplier pins,
        IHttpClientFactory httpFactory,
        ILogger<PortalDocumentSealer> logger)
    {
        _certificates = certificates;
        _pins = pins;
        _httpFactory = httpFactory;
        _logger = logger;
    }

    public async Task<SealerIdentity> DescribeAsync(CancellationToken ct)
    {
        // Loads the certificate only to prove it can be read here, so an unreadable certificate
        // fails this call with SealingUnavailableException just as sealing would. The identity
        // returned comes from the stored record.
        var (stored, loaded) = await LoadAsync(ct);
        loaded.Dispose();
        return new SealerIdentity(stored.Subject, stored.Issuer, stored.Thumbprint);
    }

    /// <exception cref="SealingUnavailableException">The portal can't sign right now - the
    /// signing certificate can't be read on this machine.</exception>
    public async Task<SealResult> SealAsync(byte[] pdf, SealRequest request, CancellationToken ct)
    {
        var (stored, loaded) = await LoadAsync(ct);
        using var certificate = loaded;
        // A null URL means no timestamp is requested and less space is reserved for the signature.
        var timestampUrl = TimestampAuthority.Of(certificate);
        _logger.LogInformation(
            "Sealing with {Subject} ({Thumbprint}), token access {TokenAccess}",
            certificate.Certificate.Subject, certificate.Certificate.Thumbprint[..8], certificate.HasTokenAccess);

        // The raw key is disposed through the discard using when SealAsync ends. The key given to
        // the signer is either that same object or what the PIN applier returned.
        var (sealKey, privateKey) = OpenTokenKey(certificate);
        using var _ = sealKey;
        await using var source = new MemoryStream(pdf, writable: false);
        // Modify mode lets the signature handler change the document. The source stream is
        // read-only because the output goes to a fresh stream.
        using var document = PdfReader.Open(source, PdfDocumentOpenMode.Modify);

        var signer = new CmsPdfSigner(
            certificate,
            privateKey,
            timestampUrl,
            _httpFactory.CreateClient(TimestampHttpClientName),
            _logger,
            ct);

        // The handler must be registered before SaveAsync, since the save is what writes the
        // signature. The contact info is the certificate's e-mail name.
        DigitalSignatureHandler.ForDocument(document, signer, new DigitalSignatureOptions
        {
            Reason = request.Reason,
            Location = request.Location,
            ContactInfo = certificate.Certificate.GetNameInfo(X509NameType.EmailName, false)
        });

        await using var sealedStream = new MemoryStream();
        await document.SaveAsync(sealedStream);
        var result = sealedStream.ToArray();

        // TimestampProblem becomes the result's Note. It stays null when no timestamp server was
        // known or the timestamp succeeded.
        return new SealResult(
            result,
            certificate.Certificate.Subject,
            certificate.Certificate.Thumbprint,
            signer.Timestamped,
            signer.TimestampProblem);
    }

    /// <summary>
    /// Returns the raw key for disposal and the key to sign with. RSA is tried before ECDsa, and
    /// without a token PIN both are the same object. If applying the PIN throws, the raw key is
    /// disposed before rethrowing, because the caller never receives it.
    /// </summary>
    private (AsymmetricAlgorithm SealKey, AsymmetricAlgorithm PrivateKey) OpenTokenKey(SealingCertificate certificate)
    {
        var key = (AsymmetricAlgorithm?)certificate.Certificate.GetRSAPrivateKey()
                  ?? certificate.Certificate.GetECDsaPrivateKey();
        if (key is null)
        {
            throw TokenErrors.ToStaffError(TokenFailure.NotFound);
        }

        if (certificate.TokenPin is null)
        {
            return (key, key);
        }

        try
        {
            var privateKey = _pins.Apply(key, certificate.TokenPin);
            return (key, privateKey);
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Only CryptographicException becomes SealingUnavailableException, with a message telling
    /// staff how to replace the certificate. Other failures pass through unchanged.
    /// </summary>
    private async Task<(SigningCertificate Stored, SealingCertificate Loaded)> LoadAsync(CancellationToken ct)
    {
        try
        {
            return await _certificates.LoadForSealingAsync(ct);
        }
        catch (CryptographicException)
        {
            throw new SealingUnavailableException(
                "The signing certificate can't be read on this PC. An owner must create or upload a new one under Settings > Signing.");
        }
    }
}

/// <summary>
/// Detached PKCS#7 signature of the rendered bytes, carrying the signing-certificate-v2
/// attribute and, when a timestamp server is known, an RFC 3161 timestamp.
/// </summary>
internal sealed class CmsPdfSigner(
    SealingCertificate certificate,
    AsymmetricAlgorithm privateKey,
    Uri? timestampUrl,
    HttpClient http,
    ILogger logger,
    CancellationToken ct) : IDigitalSigner
{
    private static readonly Oid SigningCertificateV2 = new("1.2.840.113549.1.9.16.2.47");
    private static readonly Oid SignatureTimeStampToken = new("1.2.840.113549.1.9.16.2.14");

    /// <summary>
    /// Extra bytes for the timestamp token, which is added after the size is measured and can't be
    /// known in advance.
    /// </summary>
    private const int TimestampReserve = 16384;

    /// <summary>Whether a RFC 3161 token made it into the CMS - false when there is no timestamp server.</summary>
    public bool Timestamped { get; private set; }

    /// <summary>
    /// Set only when a timestamp was tried and failed, otherwise null.
    /// </summary>
    public string? TimestampProblem { get; private set; }

    public string CertificateName => certificate.Certificate.GetNameInfo(X509NameType.SimpleName, false);

    /// <summary>
    /// Measures a real signature over a one-byte dummy. Because the content is detached, the CMS
    /// size doesn't depend on the PDF's length. For example, if the dummy encodes to 1,800 bytes,
    /// 1,864 are reserved, or 18,248 when a timestamp server is known. This is an actual signing
    /// operation with the private key.
    /// </summary>
    public Task<int> GetSignatureSizeAsync()
    {
        var cms = Sign(new byte[1]);
        var reserve = cms.Encode().Length + 64;
        return Task.FromResult(timestampUrl is null ? reserve : reserve + TimestampReserve);
    }

    public async Task<byte[]> GetSignatureAsync(Stream stream)
    {
        var data = new byte[stream.Length];
        // A single Read must return the whole stream. A short read throws instead of signing a
        // partial file.
        if (stream.Read(data, 0, data.Length) != data.Length)
        {
            throw new InvalidOperationException("The PDF could not be read back for signing.");
        }

        var cms = Sign(data);
        // The timestamp goes in after signing because its token covers the finished signature
        // value.
        if (timestampUrl is not null)
        {
            await AddTimestampAsync(cms);
        }

        return cms.Encode();
    }

    private SignedCms Sign(byte[] data)
    {
        // Detached means the CMS holds only the signature, while the PDF bytes stay in the file.
        var cms = new SignedCms(new ContentInfo(data), detached: true);
        // This include option adds only the end certificate, so the rest of the chain is added
        // explicitly below.
        var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate.Certificate, privateKey)
        {
            DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"),
            IncludeOption = X509IncludeOption.EndCertOnly
        };
        signer.Certificates.AddRange(certificate.Chain);
        signer.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.UtcNow));
        signer.SignedAttributes.Add(new AsnEncodedData(SigningCertificateV2, EssSigningCertificateV2(certificate.Certificate)));
        // silent: true asks for no user prompt when the key is used, so a key that needs one fails
        // instead of waiting.
        cms.ComputeSignature(signer, silent: true);
        return cms;
    }

    /// <summary>
    /// Writes one ESSCertIDv2 holding only the certificate's hash. The hash algorithm field is
    /// omitted, so it takes the ASN.1 default of SHA-256, and the optional issuer-serial is omitted
    /// too.
    /// </summary>
    private static byte[] EssSigningCertificateV2(X509Certificate2 certificate)
    {
        // RFC 5035: SigningCertificateV2 ::= SEQUENCE { SEQUENCE OF ESSCertIDv2 }, ESSCertIDv2 ::= SEQUENCE { SHA-256 hash }
        var writer = new System.Formats.Asn1.AsnWriter(System.Formats.Asn1.AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            using (writer.PushSequence())
            {
                using (writer.PushSequence())
                {
                    writer.WriteOctetString(SHA256.HashData(certificate.RawData));
                }
            }
        }
        return writer.Encode();
    }

    /// <summary>
    /// Adds the CMS unsigned attribute holding an RFC 3161 token over the signer's own SignatureValue.
    /// </summary>
    private async Task AddTimestampAsync(SignedCms cms)
    {
        // The CMS built by Sign has exactly one signer.
        var signerInfo = cms.SignerInfos[0];
        // The request hashes that signer's signature value, and the random 8-byte nonce ties the
        // reply to this request.
        var request = Rfc3161TimestampRequest.CreateFromSignerInfo(
            signerInfo, HashAlgorithmName.SHA256, nonce: RandomNumberGenerator.GetBytes(8), requestSignerCertificates: true);
        try
        {
            using var body = new ByteArrayContent(request.Encode());
            body.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/timestamp-query");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Caps the whole exchange, including reading the reply, at 20 seconds while still
            // honouring the caller's token.
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            using var response = await http.PostAsync(timestampUrl, body, timeout.Token);
            // A refused request leaves Timestamped false and seals without a token.
            if (!response.IsSuccessStatusCode)
            {
                TimestampProblem = "The timestamp server refused the request.";
                logger.LogWarning("Timestamp server {Host} answered {Status}; sealing without a timestamp.", timestampUrl!.Host, (int)response.StatusCode);
                return;
            }

            var reply = await response.Content.ReadAsByteArrayAsync(timeout.Token);
            // ProcessResponse checks the echoed nonce and the message imprint, so a token for a
            // different document is rejected rather than attached
            var token = request.ProcessResponse(reply, out _);

            // As an unsigned attribute, the token doesn't change the signed bytes, and the later
            // Encode in GetSignatureAsync carries it.
            signerInfo.AddUnsignedAttribute(new AsnEncodedData(SignatureTimeStampToken, token.AsSignedCms().Encode()));
            Timestamped = true;
        }
        catch (Exception e) when (e is HttpRequestException or CryptographicException or OperationCanceledException && !ct.IsCancellationRequested)
        {
            // The filter lets an OperationCanceledException through when the caller's own token
            // was cancelled, so a caller's cancel still aborts sealing. Only the 20-second timeout
            // and network or crypto failures are handled here.
            TimestampProblem = e is OperationCanceledException
                ? "The timestamp server did not answer in time."
                : "The timestamp server could not be reached or gave no valid timestamp.";
            logger.LogWarning("No timestamp from {Host} ({Reason}); sealing without a timestamp.", timestampUrl!.Host, e.GetType().Name);
        }
    }
}
