using System.Linq;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using CustomerPortal.Services.Integrations;

namespace CustomerPortal.Services.SecureMessages;

/// <summary>
/// Sends text messages through CM.com —
/// https://developers.cm.com/messaging/docs/integration/sms — with the product
/// token kept in <see cref="CmSettingsStore"/>.
///
/// The gateway takes a JSON body, a target channel with a message under it,
/// and a couple of header lines; the answer keeps the overall outcome in
/// <c>errorCode</c> and each message's in <c>msg[].messageErrorCode</c> / its
/// <c>details</c>.
/// </summary>
public class CmSms : ISmsSender
{
    /// <summary>The <see cref="System.Net.Http.IHttpClientFactory"/> name the
    /// named client is registered under.</summary>
    public const string HttpClientName = "cmcom";

    /// <summary>The live gateway.</summary>
    public const string Url = "https://gw.messaging.cm.com/v1.0/message";

    /// <summary>The gateway used when the account is set to trial mode.</summary>
    public const string TrialUrl = "https://api.cm.com/messaging/messagingtrial/gw/";

    /// <summary>Where to find your product token.</summary>
    public const string DocsUrl = "https://developers.cm.com/messaging/docs/integration";

    /// <summary>CM.com's SMS pricing page.</summary>
    public const string SignUpUrl = "https://www.cm.com/nl-nl/prijzen/sms/";

    private readonly CmSettingsStore _store;
    private readonly IHttpClientFactory _http;
    private readonly ILogger<CmSms> _logger;
    private readonly IntegrationActivity? _activity;

    public CmSms(
        CmSettingsStore store,
        IHttpClientFactory http,
        ILogger<CmSms> logger,
        IntegrationActivity? activity = null)
    {
        _store = store;
        _http = http;
        _logger = logger;
        _activity = activity;
    }

    /// <summary>The one sentence to say for each report, so every caller of
    /// <see cref="SendAsync"/> puts the same words in front of an owner.</summary>
    public static string Message(SmsProblem problem) => problem switch
    {
        SmsProblem.NotConfigured =>
            "Text messages are not set up. An owner adds the CM.com product token under "
            + "Management > Integrations > CM.com - SMS.",
        SmsProblem.BadToken =>
            "CM.com refused the product token. Check it under Management > Integrations "
            + "> CM.com - SMS.",
        SmsProblem.NoBalance =>
            "The CM.com account has no credit left. Top it up in your CM.com account.",
        SmsProblem.BadNumber =>
            "CM.com could not use this mobile number. Check the number.",
        SmsProblem.Refused =>
            "CM.com refused the text message. Check the sender name and the number.",
        SmsProblem.Failed => "CM.com could not be reached. Try again in a minute.",
        _ => "",
    };

    public async Task<SmsResult> SendAsync(
        string to, string text, string reference, CancellationToken ct = default)
    {
        // Each send makes exactly one attempt and has no retry. The result's problem alone drives
        // what is recorded below.
        var result = await SendOnceAsync(to, text, reference, ct);

        // Records whether the gateway still answers for this account.
        if (_activity is not null)
            switch (result.Problem)
            {
                case SmsProblem.None:
                case SmsProblem.BadNumber:
                    // The gateway answered; only the number was wrong, and that
                    // says nothing about whether the account still works.
                    await _activity.SucceededAsync(HttpClientName, ct);
                    break;
                case SmsProblem.BadToken:
                case SmsProblem.NoBalance:
                    // These need an owner to mend them.
                    await _activity.FailedAsync(HttpClientName, keyRefused: true, ct);
                    break;
                // These may pass on their own or depend on the single message, so an owner is not
                // asked to act.
                case SmsProblem.Refused:
                case SmsProblem.Failed:
                    await _activity.FailedAsync(HttpClientName, keyRefused: false, ct);
                    break;
            }

        return result;
    }

    private async Task<SmsResult> SendOnceAsync(
        string to, string text, string reference, CancellationToken ct)
    {
        // Settings are read on every send, so a token changed by an owner takes effect on the next
        // message without a restart.
        var settings = await _store.GetAsync(ct);
        if (!settings.IsConfigured)
            return new SmsResult(SmsProblem.NotConfigured);

        // The token is trimmed so that stray whitespace from the settings form does not make the
        // gateway refuse it.
        var token = settings.ProductToken.Trim();
        var request = new CmRequest(new CmMessages(
            new CmAuthentication(token),
            [new CmMessage(
                From: settings.Sender.Trim(),
                To: [new CmNumber(PhoneNumbers.ForCm(to))],
                Body: new CmBody(Type: "auto", Content: text),
                Reference: reference,
                AllowedChannels: ["sms"])]));

        var client = _http.CreateClient(HttpClientName);
        var url = settings.Trial ? TrialUrl : Url;
        // A base address given to the named client (setting CmCom:BaseUrl) stands in for CM.com's host.
        if (client.BaseAddress is { } host) url = new Uri(host, new Uri(url).AbsolutePath).ToString();
        using var message = new HttpRequestMessage(HttpMethod.Post, url);
        message.Content = JsonContent.Create(request);

        // The product token goes both in the request body and in a header.
        message.Headers.TryAddWithoutValidation("X-CM-PRODUCTTOKEN", token);
        // JSON is requested so that the body can be read into CmResponse below.
        message.Headers.Accept.ParseAdd("application/json");

        try
        {
            using var response = await client.SendAsync(message, ct);
            CmResponse? body = null;
            try { body = await response.Content.ReadFromJsonAsync<CmResponse>(ct); }
            catch (JsonException) { }

            // A body that is missing or is not JSON leaves code at -1. That matches no gateway
            // case, so the HTTP status decides the outcome. A missing per-message code counts as
            // 0.
            var code = body?.ErrorCode ?? -1;
            var messageCode = body?.Messages?.FirstOrDefault()?.MessageErrorCode ?? 0;
            // Success needs all three: a 2xx status, an overall code of 0 and a first-message code
            // of 0. A 200 that carries an error code still falls through to the checks below.
            if (response.IsSuccessStatusCode && code == 0 && messageCode == 0)
                return new SmsResult(SmsProblem.None, Reference: reference);

            // The gateway's own account of why, for the log and for the caller.
            var gatewayDetails = body?.Messages?.FirstOrDefault()?.MessageDetails
                is { Length: > 0 } inMessage ? inMessage : body?.Details;
            if (gatewayDetails is not null)
            {
                // The gateway may echo the token back. It is masked before the text reaches the
                // log or the caller. This holds only while the token stays non-empty, which
                // IsConfigured is relied on to ensure.
                gatewayDetails = gatewayDetails.Replace(token, "…", StringComparison.OrdinalIgnoreCase);
                // The text is capped at 300 characters, so a long gateway answer cannot flood the
                // log or an owner-facing screen.
                gatewayDetails = gatewayDetails.Length > 300 ? gatewayDetails[..300] : gatewayDetails;
            }
            _logger.LogWarning(
                "CM.com answered {Status} with errorCode {Code} / {MessageCode}: {Details}",
                (int)response.StatusCode, code, messageCode, gatewayDetails);

            // This attaches the gateway's details, already masked and cut down, to the result.
            static SmsResult Said(SmsProblem problem, string? details) => new(problem, Details: details);

            SmsProblem problem;
            switch (code)
            {
                // The product token failed.
                case 101:
                // BadToken falls through to the shared return at the end, which carries the same
                // details as the Said returns.
                case 103:
                    problem = SmsProblem.BadToken;
                    break;

                case 102:
                    return Said(SmsProblem.NoBalance, gatewayDetails);

                default:
                    // Otherwise the message-level code and the overall code say
                    // what went wrong; failing those, the HTTP status does.
                    if (messageCode is 302 or 303 || code is 302 or 303)
                        return Said(SmsProblem.BadNumber, gatewayDetails);
                    if (messageCode is 301 || (messageCode is >= 401 and <= 403)
                        || code is 201 or 301 || (code is >= 401 and <= 403))
                        return Said(SmsProblem.Refused, gatewayDetails);

                    // Only when no gateway code matched does the status decide: 401 or 403 reads
                    // as a bad token and anything else as unreachable.
                    problem = (response.StatusCode == HttpStatusCode.Unauthorized
                        || response.StatusCode == HttpStatusCode.Forbidden)
                        ? SmsProblem.BadToken
                        : SmsProblem.Failed;
                    break;
            }
            return new SmsResult(problem, Details: gatewayDetails);
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            _logger.LogWarning(ex, "CM.com could not be reached.");
            return new SmsResult(SmsProblem.Failed);
        }
    }

    private sealed record CmRequest(
        [property: JsonPropertyName("messages")] CmMessages Messages);

    private sealed record CmMessages(
        [property: JsonPropertyName("authentication")] CmAuthentication Authentication,
        [property: JsonPropertyName("msg")] List<CmMessage> Msg);

    private sealed record CmAuthentication(
        [property: JsonPropertyName("producttoken")] string ProductToken);

    private sealed record CmMessage(
        [property: JsonPropertyName("from")] string From,
        [property: JsonPropertyName("to")] List<CmNumber> To,
        [property: JsonPropertyName("body")] CmBody Body,
        [property: JsonPropertyName("reference")] string Reference,
        [property: JsonPropertyName("allowedChannels")] List<string> AllowedChannels);

    private sealed record CmNumber(
        [property: JsonPropertyName("number")] string Number);

    private sealed record CmBody(
        [property: JsonPropertyName("type")] string Type,
        [property: JsonPropertyName("content")] string Content);

    /// <summary>
    /// Only the fields read above are mapped. Missing numbers read as 0 and missing text as null.
    /// </summary>
    private sealed class CmResponse
    {
        [JsonPropertyName("errorCode")]
        public int ErrorCode { get; set; }

        [JsonPropertyName("details")]
        public string? Details { get; set; }

        [JsonPropertyName("messages")]
        public List<CmResponseMessage>? Messages { get; set; }
    }

    private sealed class CmResponseMessage
    {
        [JsonPropertyName("messageErrorCode")]
        public int MessageErrorCode { get; set; }

        [JsonPropertyName("status")]
        public string? Status { get; set; }

        [JsonPropertyName("messageDetails")]
        public string? MessageDetails { get; set; }
    }
}
