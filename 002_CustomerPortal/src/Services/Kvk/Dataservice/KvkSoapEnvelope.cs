using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace CustomerPortal.Services.Kvk.Dataservice;

/// <summary>
/// Builds and verifies signed SOAP messages for the KvK dataservices (protocol §5, §15). <b>Builds</b>
/// <c>wsse:Security</c> with a base64 BinarySecurityToken and the Created/Expires timestamp — the timestamp,
/// body, To, MessageID, Action and ReplyTo are all <c>wsu:Id</c>-identified and signed — and <b>verifies</b>
/// incoming envelopes by <c>wsu:Id</c> lookup with rejection of duplicate id's (signature-wrapping defence).
/// </summary>
public static class KvkSoapEnvelope
{
    /// <summary>SOAP 1.1.</summary>
    public const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";

    /// <summary>WS-Security (Secext).</summary>
    public const string WsseNs =
        "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";

    /// <summary>WS-Security Utility (timestamp and wsu:Id).</summary>
    public const string WsuNs =
        "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";

    /// <summary>WS-Addressing 1.0.</summary>
    public const string WsaNs = "http://www.w3.org/2005/08/addressing";

    /// <summary>XML Digital Signature.</summary>
    public const string DsNs = "http://www.w3.org/2000/09/xmldsig#";

    /// <summary>X.509 v3 token type (BinarySecurityToken ValueType).</summary>
    public const string X509TokenType =
        "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3";

    /// <summary>Base64 encoding (BinarySecurityToken EncodingType).</summary>
    public const string Base64Encoding =
        "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary";

    /// <summary>WS-Addressing anonymous reply address.</summary>
    public const string AnonymousAddress = "http://www.w3.org/2005/08/addressing/anonymous";

    /// <summary>Exclusive XML Canonicalization (required, protocol §5.5).</summary>
    public const string ExcC14n = "http://www.w3.org/2001/10/xml-exc-c14n#";

    /// <summary>RSA-SHA2-256 signature algorithm (required, protocol §5.5).</summary>
    public const string RsaSha256 = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

    /// <summary>How long the Timestamp is valid for new requests (2 minutes).</summary>
    public static readonly TimeSpan TimestampLifetime = TimeSpan.FromMinutes(2);

    /// <summary>Finding: a valid signature over the body and a trusted wsu:Id.</summary>
    public const string Valid = "valid";

    /// <summary>Finding: the token, the signature or the signed body reference does not hold.</summary>
    public const string Invalid = "invalid";

    /// <summary>Finding: no signature element.</summary>
    public const string Unsigned = "unsigned";

    /// <summary>Finding: <c>CanonicalizationMethod</c>/<c>SignatureMethod</c> deviate from protocol §5.5.</summary>
    public const string WrongAlgorithm = "wrong-algorithm";

    /// <summary>Finding: the public key in the <c>BinarySecurityToken</c> does not match the expected client key pair.</summary>
    public const string UnknownSigner = "unknown-signer";

    /// <summary>
    /// Builds a SOAP envelope for <paramref name="product"/>. <paramref name="children"/> are the child
    /// elements in the product's <c>*Request</c> element, forwarded as given (protocol §11.4).
    /// <para>
    /// Security: Timestamp (Created/Expires), X.509 BinarySecurityToken, signed references to the timestamp,
    /// body, To, MessageID, Action and ReplyTo by wsu:Id, SignedInfo with canonicalization/signature method per
    /// protocol §5.5, KeyInfo as a SecurityTokenReference to the token.
    /// Target URLs are taken from the <see cref="KvkDataserviceProduct"/> catalog and the
    /// <paramref name="environment"/> (Production → "Productie" URL, Test → "PP" URL, protocol §11.4).
    /// </para>
    /// </summary>
    public static KvkSoapRequest Build(
        KvkDataserviceProduct product,
        KvkDataserviceEnvironment environment,
        IReadOnlyList<(string Name, string InnerText)> children,
        X509Certificate2 certificate,
        DateTimeOffset now,
        Guid? messageGuid = null)
    {
        // The format fixes UTC, millisecond precision and a literal Z, and the invariant culture
        // keeps the separators the same whatever the current culture is.
        string Stamp(DateTimeOffset ch) =>
            ch.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);

        // one GUID per produced envelope; the MessageID carries it as a uuid: URN
        var guid = (messageGuid ?? Guid.NewGuid()).ToString("D");
        var messageId = "uuid:" + guid;
        var createdUtc = now.ToUniversalTime();
        // With the two-minute lifetime, a Created of 10:00:00.000Z gives an Expires of
        // 10:02:00.000Z.
        var expiresUtc = createdUtc + TimestampLifetime;
        // xsd:ID values may not start with a digit; the GUID alone can, hence the prefix
        var suffix = guid.Replace("-", "", StringComparison.Ordinal);

        // Whitespace nodes are kept, so the XML that is hashed and the serialized OuterXml stay
        // the same.
        var doc = new XmlDocument { PreserveWhitespace = true };
        var envelope = doc.CreateElement("soapenv", "Envelope", SoapNs);
        doc.AppendChild(envelope);
        // Declaring wsu once on the root lets every wsu:Id below share that declaration.
        envelope.SetAttribute("xmlns:wsu", WsuNs);

        var header = doc.CreateElement("soapenv", "Header", SoapNs);
        // For example, Id("TS") gives "TS-" followed by 32 hex digits. That uses only letters,
        // digits and '-', so it passes the character filter in GetIdElement.
        string Id(string name) => name + "-" + suffix;

        // Each call appends to the header, so the header order is Security, To, MessageID, Action
        // and then ReplyTo.
        XmlElement Addressing(string name, string value, string idName)
        {
            var e = doc.CreateElement("wsa", name, WsaNs);
            SetWsuId(doc, e, Id(idName));
            e.InnerText = value;
            header.AppendChild(e);
            return e;
        }

        envelope.AppendChild(header);

        // WS-Security header, ahead of the addressing headers
        var security = doc.CreateElement("wsse", "Security", WsseNs);
        // The attribute is in the SOAP 1.1 namespace, so the recipient has to process this header
        // or return a fault.
        var mustUnderstand = doc.CreateAttribute("soapenv", "mustUnderstand", SoapNs);
        mustUnderstand.Value = "1";
        security.Attributes.Append(mustUnderstand);
        header.AppendChild(security);

        var token = doc.CreateElement("wsse", "BinarySecurityToken", WsseNs);
        token.SetAttribute("EncodingType", Base64Encoding);
        token.SetAttribute("ValueType", X509TokenType);
        SetWsuId(doc, token, Id("X509"));
        // RawData is the certificate alone, so no private key material goes into the token.
        token.InnerText = Convert.ToBase64String(certificate.RawData);
        security.AppendChild(token);

        var timestamp = doc.CreateElement("wsu", "Timestamp", WsuNs);
        SetWsuId(doc, timestamp, Id("TS"));
        var createdElement = doc.CreateElement("wsu", "Created", WsuNs);
        createdElement.InnerText = Stamp(createdUtc);
        var expiresElement = doc.CreateElement("wsu", "Expires", WsuNs);
        expiresElement.InnerText = Stamp(expiresUtc);
        timestamp.AppendChild(createdElement);
        timestamp.AppendChild(expiresElement);
        security.AppendChild(timestamp);

        // UboUittreksel has an empty ToTest, so in Test this header is empty and is still signed.
        Addressing("To", product.To(environment), "To");
        Addressing("MessageID", messageId, "MID");
        Addressing("Action", product.Action, "Action");

        var replyTo = doc.CreateElement("wsa", "ReplyTo", WsaNs);
        SetWsuId(doc, replyTo, Id("RT"));
        var address = doc.CreateElement("wsa", "Address", WsaNs);
        address.InnerText = AnonymousAddress;
        replyTo.AppendChild(address);
        header.AppendChild(replyTo);

        var body = doc.CreateElement("soapenv", "Body", SoapNs);
        SetWsuId(doc, body, Id("Body"));
        envelope.AppendChild(body);

        // The request element and all its children share one prefix and the product's request
        // namespace.
        var requestElement = doc.CreateElement("ns", product.RequestElement, product.RequestNamespace);
        // Children keep the given order, and duplicates stay. An empty list gives an empty request
        // element, and InnerText escapes markup characters.
        foreach (var (childName, childText) in children)
        {
            var child = doc.CreateElement("ns", childName, product.RequestNamespace);
            child.InnerText = childText;
            requestElement.AppendChild(child);
        }
        body.AppendChild(requestElement);

        // The key is disposed after signing. A certificate without an RSA private key stops the
        // build here.
        using var rsa = certificate.GetRSAPrivateKey()
            ?? throw new InvalidOperationException("The certificate has no RSA private key.");

        // Base SignedXml only resolves Id/id/ID attributes. Without this subclass, none of the
        // "#...-suffix" references would resolve.
        var signed = new WsuSignedXml(doc) { SigningKey = rsa };
        signed.SignedInfo.CanonicalizationMethod = ExcC14n;
        signed.SignedInfo.SignatureMethod = RsaSha256;

        // none of the references may be missing, otherwise the signature remains unrecognised (protocol §5.5)
        foreach (var idName in new[] { "TS", "Body", "To", "MID", "Action", "RT" })
        {
            var reference = new Reference("#" + Id(idName)) { DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256" };
            reference.AddTransform(new XmlDsigExcC14NTransform());
            signed.AddReference(reference);
        }

        var tokenRef = doc.CreateElement("wsse", "SecurityTokenReference", WsseNs);
        var reference2 = doc.CreateElement("wsse", "Reference", WsseNs);
        reference2.SetAttribute("URI", "#" + Id("X509"));
        reference2.SetAttribute("ValueType", X509TokenType);
        tokenRef.AppendChild(reference2);

        // no RSAKeyValue next to it — the recipient establishes the public key itself from the BinarySecurityToken
        var keyInfo = new KeyInfo();
        keyInfo.AddClause(new KeyInfoNode(tokenRef));
        signed.KeyInfo = keyInfo;
        signed.Signature.Id = Id("SIG");
        // The digests are computed while the signature is not yet in the document. The Security
        // element itself is never referenced, so appending the signature afterwards leaves every
        // digest intact.
        signed.ComputeSignature();

        // ImportNode makes the signature element belong to doc before it is appended.
        security.AppendChild(doc.ImportNode(signed.GetXml(), deep: true));

        return new KvkSoapRequest(doc.OuterXml, messageId, createdUtc, expiresUtc);
    }

    private static void SetWsuId(XmlDocument doc, XmlElement element, string id)
    {
        var attr = doc.CreateAttribute("wsu", "Id", WsuNs);
        attr.Value = id;
        element.Attributes.Append(attr);
    }

    /// <summary>
    /// Verifies an incoming (signed) envelope: the algorithms, the signature with the public key from the
    /// <c>BinarySecurityToken</c>, and that the Body's <c>wsu:Id</c> is among the signed references. Duplicate
    /// id's (signature wrapping) are not resolved.
    /// </summary>
    public static SignatureResult Verify(XmlDocument doc)
    {
        var ns = Namespaces(doc);
        // Only a Signature directly under the header's wsse:Security counts. One anywhere else is
        // reported as Unsigned.
        if (doc.SelectSingleNode("/soap:Envelope/soap:Header/wsse:Security/ds:Signature", ns) is not XmlElement signatureElement)
            return new SignatureResult(Unsigned, [], null);

        // protocol §5.5: algorithm guard first — it only reads the SignedInfo algorithms and
        // can then return without touching the hashes, so we read them straight off the document
        var canon = signatureElement.SelectSingleNode("ds:SignedInfo/ds:CanonicalizationMethod/@Algorithm", ns)?.Value;
        var sigMethod = signatureElement.SelectSingleNode("ds:SignedInfo/ds:SignatureMethod/@Algorithm", ns)?.Value;
        var algorithms = $"{canon ?? "-"} / {sigMethod ?? "-"}";
        if (canon != ExcC14n || sigMethod != RsaSha256)
            return new SignatureResult(WrongAlgorithm, [], null, algorithms);

        // Only the first BinarySecurityToken in the Security header is read.
        var tokenB64 = doc.SelectSingleNode(
            "/soap:Envelope/soap:Header/wsse:Security/wsse:BinarySecurityToken", ns)?.InnerText;
        if (string.IsNullOrWhiteSpace(tokenB64))
            return new SignatureResult(Invalid, [], null, algorithms);

        X509Certificate2 certificate;
        try
        {
            // Trim drops the whitespace around the token text that pretty-printed XML adds.
            certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(tokenB64.Trim()));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return new SignatureResult(Invalid, [], null, algorithms);
        }

        // the XmlDsig GetIdElement does not know wsu:Id, so the custom resolver runs
        var signed = new WsuSignedXml(doc);
        signed.LoadXml(signatureElement);
        // The leading '#' is stripped. A reference without a Uri contributes an empty string.
        var signedIds = signed.SignedInfo.References.Cast<Reference>()
            .Select(r => r.Uri?.TrimStart('#') ?? "").ToList();

        // GetAttribute returns an empty string when wsu:Id is absent, and a missing Body gives
        // null. Both end up as Invalid below.
        var bodyId = (doc.SelectSingleNode("/soap:Envelope/soap:Body", ns) as XmlElement)?.GetAttribute("Id", WsuNs);
        bool signatureOk;
        try
        {
            // A certificate without an RSA key gives null here, which counts as a failed
            // signature.
            using (var publicKey = certificate.GetRSAPublicKey())
                signatureOk = publicKey is not null && signed.CheckSignature(publicKey);
        }
        catch (CryptographicException)
        {
            // Exceptions that CheckSignature raises while resolving or hashing references become
            // Invalid instead of escaping to the caller.
            signatureOk = false;
        }

        // protocol §5.5: besides a valid signature the Body's wsu:Id must be among the
        // SignedInfo references — CheckSignature does not require that
        var result = signatureOk && !string.IsNullOrEmpty(bodyId) && signedIds.Contains(bodyId)
            ? Valid
            : Invalid;
        // The certificate is returned whatever the outcome, so a caller can still inspect the
        // signer.
        return new SignatureResult(result, signedIds, certificate, algorithms);
    }

    /// <summary>Namespace manager for the WS-Security/SOAP XPaths.</summary>
    public static XmlNamespaceManager Namespaces(XmlDocument doc)
    {
        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("soap", SoapNs);
        ns.AddNamespace("wsse", WsseNs);
        ns.AddNamespace("wsu", WsuNs);
        ns.AddNamespace("wsa", WsaNs);
        ns.AddNamespace("ds", DsNs);
        return ns;
    }

    /// <summary>SignedXml that resolves <c>wsu:Id</c> to signed elements instead of <c>Id</c>.</summary>
    private sealed class WsuSignedXml(XmlDocument document) : SignedXml(document)
    {
        // only plain id's (letters, digits, '-', '.', '_'); anything else returns null so that
        // it never reaches the XPath below or the base lookup
        public override XmlElement? GetIdElement(XmlDocument? document, string idValue)
        {
            // Null, empty or oddly formed id's resolve to nothing, so their reference cannot be
            // checked.
            if (document is null || string.IsNullOrEmpty(idValue)
                || !idValue.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'))
            {
                return null;
            }

            var ns = new XmlNamespaceManager(document.NameTable);
            ns.AddNamespace("wsu", WsuNs);
            // protocol §5.5: an xsd:ID is unique in the document — a second element with the same
            // wsu:Id (e.g. in the body) is "wrapping" and must be treated as unknown
            var matches = document.SelectNodes($"//*[@wsu:Id='{idValue}']", ns);
            if (matches is not null && matches.Count == 1)
                return matches[0] as XmlElement;
            // With no wsu:Id match, the base lookup by Id/id/ID runs. With more than one match,
            // null is returned, so even the base lookup is never tried.
            return matches is { Count: > 1 } ? null : base.GetIdElement(document, idValue);
        }
    }

    /// <summary>The result of <see cref="Verify"/>.</summary>
    /// <param name="Result">Finding: <see cref="Valid"/>, <see cref="Invalid"/>, <see cref="Unsigned"/>, <see cref="WrongAlgorithm"/> or <see cref="UnknownSigner"/>.</param>
    /// <param name="SignedIds">The <c>wsu:Id</c> values that the signature actually refers to.</param>
    /// <param name="Certificate">The certificate (public key) from the <c>BinarySecurityToken</c>, or null when it was not read.</param>
    /// <param name="Algorithms">
    /// The canonicalization and signature method from the <c>SignedInfo</c> — with a deviation
    /// (<see cref="WrongAlgorithm"/>) the actually found algorithm can appear in the logs. Otherwise they are
    /// only informative; null for messages without a signature.
    /// </param>
    public sealed record SignatureResult(
        string Result,
        IReadOnlyList<string> SignedIds,
        X509Certificate2? Certificate,
        string? Algorithms = null);
}
