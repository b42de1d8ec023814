// Stands in for an RFC 3161 timestamp server (Signing:TimestampUrl). POST /tsa takes a
// TimeStampReq (application/timestamp-query) and answers a TimeStampResp with a token over the
// request's message imprint and nonce, signed by a timestamping certificate this stand-in makes at
// its start. <data>/tsa/refuse, when a test writes it, makes it answer 503.
using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

public static class TimestampRoutes
{
    /// <summary>
    /// Made once per process and self-signed, so each start of this stub signs with a new
    /// certificate that no CA issued, unlike a public timestamp server, whose certificate chains to
    /// a CA and stays the same across requests.
    /// </summary>
    private static readonly Lazy<X509Certificate2> Authority = new(CreateAuthority);

    public static void Map(WebApplication app, string dataDirectory)
    {
        app.MapPost("/tsa", async (HttpRequest request) =>
        {
            if (File.Exists(Path.Combine(dataDirectory, "tsa", "refuse")))
                return Results.StatusCode(503);

            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            if (!Rfc3161TimestampRequest.TryDecode(body.ToArray(), out var query, out _))
                return Results.BadRequest();

            // The request's policy is not read: every token carries this stub's own policy, where
            // an RFC 3161 server refuses a requested policy it does not accept.
            var info = new Rfc3161TimestampTokenInfo(
                new Oid("1.3.6.1.4.1.99999.1"), query.HashAlgorithmId, query.GetMessageHash(),
                new BigInteger(RandomNumberGenerator.GetBytes(8), isUnsigned: true).ToByteArray(isBigEndian: true),
                DateTimeOffset.UtcNow, nonce: query.GetNonce());

            var certificate = Authority.Value;
            var cms = new SignedCms(new ContentInfo(new Oid("1.2.840.113549.1.9.16.1.4"), info.Encode()));
            var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate)
            {
                DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"),
                IncludeOption = query.RequestSignerCertificate ? X509IncludeOption.EndCertOnly : X509IncludeOption.None,
            };
            signer.SignedAttributes.Add(new AsnEncodedData("1.2.840.113549.1.9.16.2.47", SigningCertificateV2(certificate)));
            cms.ComputeSignature(signer);

            var response = new AsnWriter(AsnEncodingRules.DER);
            using (response.PushSequence())
            {
                using (response.PushSequence())
                    response.WriteInteger(0); // granted
                response.WriteEncodedValue(cms.Encode());
            }

            return Results.Bytes(response.Encode(), "application/timestamp-reply");
        });
    }

    private static byte[] SigningCertificateV2(X509Certificate2 certificate)
    {
        // ESS signing-certificate-v2 with one ESSCertIDv2 holding the SHA-256 of the certificate.
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        using (writer.PushSequence())
        using (writer.PushSequence())
            writer.WriteOctetString(SHA256.HashData(certificate.RawData));
        return writer.Encode();
    }

    private static X509Certificate2 CreateAuthority()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Stand-in timestamp authority", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.8")], critical: true));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null);
    }
}
