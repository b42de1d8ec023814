using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;

namespace CustomerPortal.Services.Kvk.Dataservice;

/// <summary>
/// Ask KVK Dataservice Inschrijving for a company's registration details.
///
/// <para>
///   This class does not know which environment or certificate is in use: the caller decides and
///   passes them in. The same certificate signs the message and opens the TLS connection.
/// </para>
///
/// <para>
///   <b>Errors.</b> A fault is surfaced in two ways: a <c>Fault</c> in the SOAP body, and an error
///   inside <c>meldingen/fout</c> next to the product. Both are read.
/// </para>
///
/// <para>
///   <b>Problem categories, not raw HTTP statuses.</b> The caller is told what to do, not what went
///   wrong at the transport level: see <see cref="KvkDataserviceProblem"/>.
/// </para>
/// </summary>
public class KvkDataserviceClient
{
    /// <summary>
    /// Each attempt gets its own linked token that cancels after this span, so a connection retry
    /// starts a fresh 30 seconds rather than sharing one budget.
    /// </summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Test environment (PREPROD).</summary>
    public static string PreprodEndpoint = "https://dataservice.preprod.kvk.nl";

    /// <summary>Production environment.</summary>
    public static string ProductionEndpoint = "https://dataservice.kvk.nl";

    readonly IKvkDataserviceHandlerFactory _handlers;
    readonly TimeProvider _clock;
    readonly ILogger<KvkDataserviceClient> _log;

    public KvkDataserviceClient(
        IKvkDataserviceHandlerFactory handlers,
        TimeProvider clock,
        ILogger<KvkDataserviceClient> logger)
    {
        _handlers = handlers;
        _clock = clock;
        _log = logger;
    }

    /// <summary>
    /// Any value other than Production resolves to PREPROD, so an unrecognised environment never
    /// reaches the production endpoint.
    /// </summary>
    public static string Endpoint(KvkDataserviceEnvironment environment)
    {
        return environment == KvkDataserviceEnvironment.Production
            ? ProductionEndpoint
            : PreprodEndpoint;
    }

    public async Task<KvkDataserviceResponse> SendAsync(
        KvkDataserviceProduct product,
        KvkDataserviceEnvironment environment,
        IReadOnlyList<(string Field, string Value)> children,
        X509Certificate2 certificate,
        CancellationToken ct = default,
        KvkCertificateSet? kvkCertificates = null)
    {
        // A null set becomes the empty set, so the handler and the signer check always receive a
        // set and never null.
        kvkCertificates ??= KvkCertificateSet.Empty;
        var endpoint = Endpoint(environment);

        // The handler is made for this certificate and these KVK certificates together.
        using var handler = _handlers.Create(certificate, kvkCertificates);
        // The handler is not disposed with the client (false); the using on the handler above
        // disposes it once this method returns.
        using var http = new HttpClient(handler, false)
        {
            // The client does not set its own timeout; the linked token
            // below takes care of that, so that a timeout can be told
            // apart from a cancellation by the caller.
            Timeout = Timeout.InfiniteTimeSpan,
        };

        // At most two attempts: only a connection failure loops back, and every other outcome
        // returns from inside the loop.
        var attempts = 0;
        var messageId = "";
        while (true)
        {
            attempts++;
            // The envelope is rebuilt on each attempt with the current time, so a retry carries a
            // fresh time stamp and message id instead of reusing the first ones.
            var request = KvkSoapEnvelope.Build(product, environment, children, certificate, _clock.GetUtcNow());
            // Kept outside the loop body so the timeout and network results can report the id of
            // the last attempt.
            messageId = request.MessageId;

            using var message = new HttpRequestMessage(HttpMethod.Post, endpoint);
            message.Content = new StringContent(request.Xml, new UTF8Encoding(false), "text/xml");

            // The action is sent quoted.
            message.Headers.TryAddWithoutValidation("SOAPAction", $"\"{product.Action}\"");

            // Linking to the caller's token lets the filter below tell the two apart: when ct is
            // not cancelled, the cancellation came from CancelAfter.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(RequestTimeout);

            try
            {
                using var response = await http.SendAsync(
                    message,
                    HttpCompletionOption.ResponseContentRead,
                    timeout.Token);
                // The read uses the same token, so a body that arrives slowly also counts toward
                // the 30 seconds.
                var text = await response.Content.ReadAsStringAsync(timeout.Token);

                var result = Read(
                    text,
                    (int)response.StatusCode,
                    response.IsSuccessStatusCode,
                    messageId,
                    attempts,
                    kvkCertificates,
                    _clock.GetUtcNow());

                // Only the Signature category is logged here; an unknown signer has category
                // UntrustedCertificate and returns without this warning.
                if (result.Error is { Problem: KvkDataserviceProblem.Signature } drifted)
                {
                    // The answer arrived but was not used.
                    _log.LogWarning("KVK Dataservice: answer to {MessageId} not used ({Code}): {Detail}",
                        messageId, drifted.Code, drifted.Detail);
                }
                return result;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // A timeout, not a cancellation by the caller. Not retried automatically: KVK may have registered the request.
                return new KvkDataserviceResponse(false, null,
                    new KvkDataserviceError(KvkDataserviceProblem.Timeout, "timeout",
                        "KVK did not answer in time. Try again in a moment; KVK may have charged the request."),
                    null, messageId, attempts);
            }
            catch (HttpRequestException ex) when (ex.InnerException is System.Security.Authentication.AuthenticationException
                || ex.HttpRequestError == HttpRequestError.SecureConnectionError)
            {
                // The TLS handshake failed; the error text is logged and passed on.
                _log.LogWarning("KVK Dataservice: TLS failed: {Message}", ex.InnerException?.Message ?? ex.Message);
                return new KvkDataserviceResponse(false, null,
                    new KvkDataserviceError(KvkDataserviceProblem.Tls, "tls",
                        "The secure connection to KVK failed. Check that the certificate is installed with its private key, "
                        + "that KVK has its public key, and that KVK's certificates (the ZIP files on KVK's page) are uploaded "
                        + "under Integrations > KVK Dataservice.",
                        ex.InnerException?.Message ?? ex.Message),
                    null, messageId, attempts);
            }
            catch (HttpRequestException ex)
            {
                // Connecting failure (DNS/route): one retry; KVK was most likely not reached, unlike a timeout.
                _log.LogWarning("KVK Dataservice: not reached (attempt {Attempt}): {Message}", attempts, ex.Message);
                // With attempts starting at 1, this allows exactly one retry: the second failure
                // falls through to the Network result.
                if (attempts < 2)
                {
                    continue;
                }
                return new KvkDataserviceResponse(false, null,
                    new KvkDataserviceError(KvkDataserviceProblem.Network, "network",
                        "KVK could not be reached. Check the server's internet connection and try again.", ex.Message),
                    null, messageId, attempts);
            }
        }
    }

    /// <summary>
    /// Read KVK's answer, for a success or a fault.
    ///
    /// <para>
    ///   In a success the company record is found by <see cref="KvkInschrijvingParser.ResponseElement"/>,
    ///   after the BSN has been removed (<see cref="KvkInschrijvingParser.RemoveBsn"/>). In a fault the
    ///   reason is sent back instead: <c>Body/Fault</c>, or errors inside <c>meldingen/fout</c>.
    ///   Both the code and its explanation are given.
    /// </para>
    /// </summary>
    public static KvkDataserviceResponse Read(
        string text,
        int status,
        bool success,
        string messageId,
        int attempts,
        KvkCertificateSet? kvkCertificates = null,
        DateTimeOffset? now = null)
    {
        // The first flag of each result appears to say whether KVK answered; transport failures in
        // SendAsync pass false.
        XDocument doc;
        try
        {
            doc = KvkInschrijvingParser.Load(text);
        }
        catch (XmlException)
        {
            // No readable XML; code and text are still shown if they can be found in it.
            var code = KvkDataserviceErrors.FindCode(text);
            if (code is not null)
            {
                // A code in text that is not XML still counts as an answer from KVK, whatever the
                // HTTP status.
                return new KvkDataserviceResponse(true, null,
                    new KvkDataserviceError(KvkDataserviceProblem.Refused, code, KvkDataserviceErrors.Explain(code),
                        Snippet(text), status),
                    null, messageId, attempts);
            }
            // Without XML or a code, only a 4xx status counts as an answer; a 5xx or a 2xx with
            // unreadable text does not.
            return new KvkDataserviceResponse(status is >= 400 and < 500, null,
                success
                    ? new KvkDataserviceError(KvkDataserviceProblem.Unreadable, "unreadable",
                        KvkDataserviceErrors.Unreadable, Snippet(text), status)
                    : new KvkDataserviceError(KvkDataserviceProblem.Refused, $"http-{status}",
                        KvkDataserviceErrors.HttpError, Snippet(text), status),
                null, messageId, attempts);
        }

        // Before anything else is read from a response that may be shown.
        KvkInschrijvingParser.RemoveBsn(doc);

        // A bare root with no Envelope is read as the message itself; it carries no signature to
        // check, so its data is not used (below).
        var message = doc.Root?.Name.LocalName == "Envelope"
            ? doc.Root.Elements().FirstOrDefault(e => e.Name.LocalName == "Body")
            : doc.Root;

        string? signature = null;
        KvkDataserviceError? signatureError = null;
        // Signature is left null when there is no envelope, which tells that case apart from
        // "invalid".
        if (doc.Root?.Name.LocalName == "Envelope")
        {
            try
            {
                // The signature is verified on the text as received, with its whitespace kept.
                var preserved = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
                // The signature is checked against the raw text and not doc, so the BSN removal
                // above does not change the bytes being verified.
                preserved.LoadXml(text);

                var verified = KvkSoapEnvelope.Verify(preserved);
                signature = verified.Result;
                // "wrong-algorithm" and an unknown signer get their own errors here; any other Result
                // short of "valid" gets the general signature error after this block.
                if (verified.Result == "wrong-algorithm")
                {
                    signatureError = new KvkDataserviceError(KvkDataserviceProblem.Signature, "wrong-algorithm",
                        KvkDataserviceErrors.SignatureAlgorithm, null, status,
                        $"SignedInfo: {verified.Algorithms}");
                }
                else if (verified is { Result: "valid", Certificate: { } signer })
                {
                    // A valid signature only counts when the signer is one of KVK's known certificates.
                    var problem = KvkServerTrust.SignerProblem(signer, kvkCertificates ?? KvkCertificateSet.Empty, now ?? DateTimeOffset.UtcNow);
                    if (problem is not null)
                    {
                        // The Result reported is overridden, so a valid signature from an unknown
                        // certificate is never reported as "valid".
                        signature = "unknown-signer";
                        signatureError = new KvkDataserviceError(KvkDataserviceProblem.UntrustedCertificate, "unknown-signer",
                            KvkDataserviceErrors.UnknownSigner, null, status,
                            $"{problem}; signer {signer.Subject}; issuer {signer.Issuer}; "
                            + $"thumbprint {signer.Thumbprint}; valid until {signer.NotAfter.ToUniversalTime():yyyy-MM-dd}");
                    }
                }
            }
            catch (Exception ex) when (ex is XmlException or System.Security.Cryptography.CryptographicException)
            {
                // The envelope could not be loaded for verification, or verifying it failed.
                signature = "invalid";
            }
        }
        // Unsigned, invalid or without an envelope: the data is not used either.
        signatureError ??= signature == KvkSoapEnvelope.Valid ? null
            : new KvkDataserviceError(KvkDataserviceProblem.Signature, signature ?? KvkSoapEnvelope.Unsigned,
                KvkDataserviceErrors.SignatureInvalid, null, status);

        // Taken after RemoveBsn, so the stored body never contains the BSN.
        var body = message?.ToString(SaveOptions.DisableFormatting);

        // Only the local name is compared, whatever namespace the envelope declares.
        var fault = message?.Elements().FirstOrDefault(e => e.Name.LocalName == "Fault");
        // A fault is reported before any signature error, so KVK's refusal reason is shown even
        // when the signature check failed.
        if (fault is not null)
        {
            var faultCode = fault.Elements().FirstOrDefault(e => e.Name.LocalName == "faultcode")?.Value.Trim();

            // The error code is looked for in the fault's text first, then in the fault code.
            var faultText = string.Join(" ", fault.Descendants()
                .Where(e => !e.HasElements && e.Name.LocalName != "faultcode")
                .Select(e => e.Value.Trim()).Where(v => v.Length > 0));
            // Falls back to the raw faultcode, then "fault"; the result is clipped to 40
            // characters below because a raw faultcode can be of any length.
            var code = KvkDataserviceErrors.FindCode(faultText) ?? KvkDataserviceErrors.FindCode(faultCode ?? "") ?? faultCode ?? "fault";
            return new KvkDataserviceResponse(true, body,
                new KvkDataserviceError(KvkDataserviceProblem.Refused, Clip(code, 40), KvkDataserviceErrors.Explain(code),
                    Snippet(faultText), status),
                signature, messageId, attempts);
        }
        // This check comes before the record is read, so a company record is never returned under
        // a signature that failed these checks.
        if (signatureError is not null)
        {
            // No valid signature by a known signer: the data is not used.
            return new KvkDataserviceResponse(true, body, signatureError, signature, messageId, attempts);
        }

        var record = KvkInschrijvingParser.ResponseElement(doc);
        if (record is null)
        {
            // No record: a code found anywhere in the answer is explained.
            var code = KvkDataserviceErrors.FindCode(doc.ToString());
            // Without a record, the result counts as an answer if a code was found or the HTTP
            // status was an error; a 2xx with neither does not.
            return new KvkDataserviceResponse(code is not null || !success, body,
                code is not null
                    ? new KvkDataserviceError(KvkDataserviceProblem.Refused, code, KvkDataserviceErrors.Explain(code),
                        Snippet(doc.Root?.Value), status)
                    : new KvkDataserviceError(success ? KvkDataserviceProblem.Unreadable : KvkDataserviceProblem.Refused,
                        success ? "unreadable" : $"http-{status}",
                        success ? KvkDataserviceErrors.Unreadable : KvkDataserviceErrors.HttpError,
                        Snippet(doc.Root?.Value), status),
                signature, messageId, attempts);
        }

        // Errors are in meldingen/fout, beside product; the first one is reported.
        var hasProduct = record.Elements().Any(e => e.Name.LocalName == "product" && e.HasElements);
        var errors = record.Elements().FirstOrDefault(e => e.Name.LocalName == "meldingen")?
            .Elements().Where(e => e.Name.LocalName == "fout").ToList() ?? [];
        // A product element without child elements counts as absent, so an empty product is
        // reported as an error.
        if (!hasProduct)
        {
            var error = errors.FirstOrDefault();
            var code = error?.Elements().FirstOrDefault(e => e.Name.LocalName == "code")?.Value.Trim();
            var explanation = error?.Elements().FirstOrDefault(e => e.Name.LocalName == "omschrijving")?.Value.Trim();
            return new KvkDataserviceResponse(true, body,
                code is not null
                    ? new KvkDataserviceError(KvkDataserviceProblem.Refused, Clip(code, 40), KvkDataserviceErrors.Explain(code),
                        explanation, status)
                    : new KvkDataserviceError(KvkDataserviceProblem.NoProduct, "no-product",
                        KvkDataserviceErrors.NoProduct, null, status),
                signature, messageId, attempts);
        }
        // Success means the error is null, which is only so under a valid signature by a known
        // signer.
        return new KvkDataserviceResponse(true, body, null, signature, messageId, attempts);
    }

    /// <summary>Text from a fault or the record, for showing; trimmed of XML and spaces so it reads as text.</summary>
    static string? Snippet(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Example: "<a> x\n y</a>" becomes "x y"; tags turn into spaces, runs of whitespace
        // collapse, and the text is cut to 300 characters.
        return Clip(Regex.Replace(Regex.Replace(text, "<[^>]+>", " "), @"\s+", " ").Trim(), 300);
    }

    /// <summary>
    /// Cuts on a UTF-16 code unit, so a surrogate pair at the limit can be split.
    /// </summary>
    static string Clip(string text, int max) => text.Length <= max ? text : text[..max];
}
