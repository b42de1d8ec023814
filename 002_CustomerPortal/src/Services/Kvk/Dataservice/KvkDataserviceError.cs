using System.Collections.Frozen;
using System.Text.RegularExpressions;

namespace CustomerPortal.Services.Kvk.Dataservice;

/// <summary>
/// A problem with a KVK answer: its category, its code and an explanation of what to do,
/// with KVK's own text, the HTTP status and a detail where there are any.
/// </summary>
public sealed record KvkDataserviceError(
    KvkDataserviceProblem Problem,
    string Code,
    string Explanation,
    string? KvkText = null,
    int? HttpStatus = null,
    string? Detail = null);

public static partial class KvkDataserviceErrors
{
    /// <summary>The code prefixes KVK answers with, each with its explanation.</summary>
    public static readonly IReadOnlyList<(string Code, string Explanation)> Known =
    [
        ("AUTHCERT", "KVK does not accept the certificate. Check that the public key of exactly this certificate was sent to KVK (step 3) and that KVK has processed it, and that the test certificate is used for Test and the production certificate for Production."),
        ("AUTHKLANT", "KVK does not know your office as a customer of this product (yet). Check with KVK that your agreement (or the PREPROD agreement for Test) for Dataservice Inschrijving is active."),
        ("WSSEC", KvkDataserviceErrors.WsSecurity),
        ("WSA", KvkDataserviceErrors.WsAddressing),
        ("XML", KvkDataserviceErrors.Xml),
        ("HTTPROUTE", KvkDataserviceErrors.HttpRoute),
    ];

    /// <summary>A code in the text (fault code, warning text, foutcode), or null.</summary>
    public static string? FindCode(string? text)
    {
        // Returns the first match only, as the whole code with its digits, for example "WSSEC0123"
        // and not "WSSEC".
        return text is null ? null : CodePattern().Match(text) is { Success: true } match ? match.Value : null;
    }

    public static string Explain(string code)
    {
        // The order matters: AUTHCERT and AUTHKLANT are tested separately, and a code matching no
        // prefix, IPD included, falls back to NotDelivered.
        return code.StartsWith("AUTHCERT", StringComparison.Ordinal) ? AuthCert
            : code.StartsWith("AUTHKLANT", StringComparison.Ordinal) ? AuthKlant
            : code.StartsWith("WSSEC", StringComparison.Ordinal) ? WsSecurity
            : code.StartsWith("WSA", StringComparison.Ordinal) ? WsAddressing
            : code.StartsWith("XML", StringComparison.Ordinal) ? Xml
            : code.StartsWith("HTTPROUTE", StringComparison.Ordinal) ? HttpRoute
            : NotDelivered;
    }

    public const string NotConfigured =
        "No certificate is set for this environment. An owner chooses one under Integrations > KVK Dataservice.";

    public const string CertificateUnreadable =
        "The certificate for this environment could not be read (removed from the Windows certificate store, "
        + "or the portal's keys were restored without it). An owner chooses it again under Integrations > KVK Dataservice.";

    public const string AuthCert =
        "KVK does not accept the certificate. Check that the public key of exactly this certificate "
        + "was sent to KVK (step 3) and that KVK has processed it, and that the test certificate is used for Test and the production certificate for Production.";

    public const string AuthKlant =
        "KVK does not know your office as a customer of this product (yet). Check with KVK that your agreement (or the PREPROD agreement for Test) for Dataservice Inschrijving is active.";

    public const string WsSecurity =
        "KVK refused the message's signature or time stamp. Check that the server's clock is right "
        + "(at most 2 minutes off) and that KVK has the public key of this certificate.";

    public const string WsAddressing =
        "KVK refused the message's addressing. Check that the environment (Test or Production) matches "
        + "the certificate and your agreement with KVK.";

    public const string Xml =
        "KVK could not read the request. Try again later; if it keeps happening, give the code to your software supplier.";

    public const string HttpRoute =
        "KVK could not pass the request on to the service. Check the environment; "
        + "if it keeps happening, contact KVK with the code.";

    public const string NotDelivered =
        "KVK could not deliver the details. Check the KvK number.";

    /// <summary>The answer was accepted, but KVK gave no details and no reason for that.</summary>
    public const string NoProduct =
        "KVK answered without the company's details.";

    /// <summary>The secure connection to KVK could not be set up.</summary>
    public const string Tls =
        "The secure connection to KVK failed. Check that the certificate is installed with its private key, "
        + "that KVK has its public key, and that KVK's certificates (the ZIP files on KVK's page) are uploaded "
        + "under Integrations > KVK Dataservice.";

    public const string Network =
        "KVK could not be reached. Check the server's internet connection and try again.";

    public const string Timeout =
        "KVK did not answer in time. Try again in a moment; KVK may have charged the request.";

    public const string Unreadable = "KVK's answer could not be read.";

    /// <summary>
    /// Holds a {0} placeholder; Read passes it on unformatted, so the status travels separately in
    /// HttpStatus.
    /// </summary>
    public const string HttpError = "KVK answered with an error (HTTP {0}).";

    /// <summary>The answer was signed with another algorithm than exc-c14n with RSA-SHA256.</summary>
    public const string SignatureAlgorithm =
        "KVK's answer was signed with another method than KVK uses (exc-c14n with RSA-SHA256), "
        + "so the portal did not use it. Try again later; if it keeps happening, contact KVK with the time of the request.";

    /// <summary>The answer was not signed, or its signature did not hold.</summary>
    public const string SignatureInvalid =
        "KVK's answer was not signed, or its signature did not hold, so the portal did not use it. "
        + "Try again later; if it keeps happening, contact KVK with the time of the request.";

    public const string UnknownSigner =
        "KVK's answer was signed by a certificate the portal does not recognise as KVK's, so the portal did not use it. "
        + "Upload KVK's latest certificates (the ZIP files on KVK's page) under Integrations > KVK Dataservice and try again.";

    /// <summary>The codes KVK answers with: a known prefix and up to five digits.</summary>
    [GeneratedRegex(@"\b(AUTHCERT|AUTHKLANT|WSSEC|WSA|XML|HTTPROUTE|IPD)\d{1,5}\b")]
    private static partial Regex CodePattern();
}
