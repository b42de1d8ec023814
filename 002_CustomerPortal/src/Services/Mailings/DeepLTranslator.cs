using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using CustomerPortal.Services.Integrations;

namespace CustomerPortal.Services.Mailings;

/// <summary>Translates a mailing from Dutch into English, with DeepL.</summary>
public partial class DeepLTranslator(
    DeepLSettingsStore store,
    IHttpClientFactory http,
    ILogger<DeepLTranslator> logger,
    IntegrationActivity? activity = null
)
{
    private readonly DeepLSettingsStore _store = store;
    private readonly IHttpClientFactory _http = http;
    private readonly ILogger<DeepLTranslator> _logger = logger;
    private readonly IntegrationActivity? _activity = activity;

    public const string HttpClientName = "deepl";
    public const string FreeUrl = "https://api-free.deepl.com/v2/translate";
    public const string ProUrl = "https://api.deepl.com/v2/translate";

    public const string SignUpUrl = "https://www.deepl.com/pro-api";

    /// <summary>How many texts fit in one request.</summary>
    private const int TextsPerRequest = 50;

    /// <summary>What a translation that came back to the edit screen says.</summary>
    public static string Message(DeepLProblem problem) =>
        problem switch
        {
            DeepLProblem.NoKey =>
                "No DeepL API key is set. An owner or administrator adds one under Management > Integrations > DeepL translation.",
            DeepLProblem.BadKey =>
                "DeepL refused the API key. Check the key under Management > Integrations > DeepL translation.",
            DeepLProblem.QuotaUsed =>
                "The DeepL characters of this month are used up. Translate by hand, or try again next month.",
            DeepLProblem.TooMany => "DeepL is busy. Try again in a minute.",
            DeepLProblem.Failed => "DeepL could not be reached. Try again later, or translate by hand.",
            _ => "",
        };

    /// <summary>
    /// Translates the subject and the body. The subject and each line of
    /// the body are one text each; up to <see cref="TextsPerRequest"/>
    /// texts go into a single request, in their order.
    /// </summary>
    public async Task<DeepLResult> TranslateAsync(
        string subject,
        string body,
        CancellationToken ct = default
    )
    {
        var settings = await _store.GetAsync(ct);
        if (!settings.IsConfigured)
            return new DeepLResult(DeepLProblem.NoKey, null, null, 0);

        // Splitting on '\n' alone works because the cleaned body is taken to use '\n' as its line
        // ending; the join at the end uses the same character, so the line count is kept.
        var lines = MailingTemplates.Clean(body).Split('\n');

        // First the subject, on one line; then the lines of the body.
        var texts = new List<string> { MailingTemplates.Clean(subject).ReplaceLineEndings(" ") };
        texts.AddRange(lines);

        // Empty lines have no text for DeepL; they are put back as they
        // were.
        var indices = Enumerable
            .Range(0, texts.Count)
            .Where(i => !string.IsNullOrWhiteSpace(texts[i]))
            .ToList();
        // Starts as a copy of the texts, so that blank lines and indentation stand as they were
        // wherever no translation is written over them.
        var translated = texts.ToArray();
        var characters = 0;

        // A failure in any chunk returns at once and throws away the chunks already translated: a
        // mailing is translated whole or not at all.
        foreach (var chunk in indices.Chunk(TextsPerRequest))
        {
            var protectedTexts = chunk.Select(i => Protect(texts[i])).ToList();
            // Counts the characters of the protected, encoded text that is sent, not those of the
            // original, so entities and placeholder tags add to the count.
            characters += protectedTexts.Sum(p => p.Line.Length);

            var (problem, result) = await SendAsync(
                settings,
                [.. protectedTexts.Select(p => p.Line)],
                ct
            );
            if (problem != DeepLProblem.None)
                return new DeepLResult(problem, null, null, 0);

            // The result has as many entries as the chunk, because RequestAsync returns Failed on
            // any other count; result[i] therefore belongs to chunk[i].
            for (var i = 0; i < chunk.Length; i++)
                translated[chunk[i]] = Restore(
                    result![i],
                    protectedTexts[i].Placeholders,
                    Leading(texts[chunk[i]])
                );
        }

        return new DeepLResult(
            DeepLProblem.None,
            translated[0],
            string.Join('\n', translated.Skip(1)),
            characters
        );
    }

    /// <summary>
    /// Translates a mail in HTML. The subject and the whole body go into
    /// one request. Each template tag in the body becomes an empty "ph"
    /// tag that DeepL leaves alone, and is put back afterwards in its
    /// English form.
    /// </summary>
    public async Task<DeepLResult> TranslateHtmlAsync(
        string subject,
        string html,
        CancellationToken ct = default
    )
    {
        var settings = await _store.GetAsync(ct);
        if (!settings.IsConfigured)
            return new DeepLResult(DeepLProblem.NoKey, null, null, 0);

        var subjectLine = MailingTemplates.Clean(subject).ReplaceLineEndings(" ");

        // The template tags of the subject are protected in the same way
        // as those of the body.
        var (plainSubject, subjectPlaceholders) = Protect(subjectLine);

        var placeholders = new List<string>();
        var placed = MailingTemplates.Pattern.Replace(
            html,
            m =>
            {
                // A tag that has no English form goes back as it was written.
                placeholders.Add(MailingTemplates.InLanguage(m.Groups[1].Value, "en") ?? m.Value);
                return $"<ph i=\"{placeholders.Count - 1}\"></ph>";
            }
        );

        // An empty subject goes along as a single space, so the body
        // stays the second text.
        var texts = new List<string>
        {
            string.IsNullOrWhiteSpace(subjectLine) ? "" : plainSubject,
            placed,
        };

        // Each text that is empty goes as a single space, since a request with an empty text could
        // fail; the body is then always at index 1 of the result, which the lines below rely on.
        var (problem, result) = await SendAsync(settings, [.. texts.Select(t => t.Length == 0 ? " " : t)], ct, "html");
        if (problem != DeepLProblem.None)
            return new DeepLResult(problem, null, null, 0);

        // A placeholder whose number is not a number or is out of range is dropped, not left in
        // the HTML.
        var body = PlaceholderTag().Replace(
            result![1],
            m =>
            {
                var attribute = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                return int.TryParse(attribute, out var number)
                    && number >= 0
                    && number < placeholders.Count
                    ? placeholders[number]
                    : "";
            }
        );

        var translatedSubject = string.IsNullOrWhiteSpace(subjectLine)
            ? ""
            : Restore(result[0], subjectPlaceholders, "");

        return new DeepLResult(
            DeepLProblem.None,
            translatedSubject,
            MailingHtml.Sanitize(body),
            texts.Sum(t => t.Length)
        );
    }

    private async Task<(DeepLProblem Problem, IReadOnlyList<string>? Texts)> SendAsync(
        DeepLSettings settings,
        List<string> texts,
        CancellationToken ct,
        string tagHandling = "xml"
    )
    {
        // Every outcome, TooMany included, is passed on to the caller unchanged; the monitor only
        // sees a part of them.
        var result = await RequestAsync(settings, texts, ct, tagHandling);

        // The monitor hears of a success, of a refused key or used-up
        // quota, and of a failed connection; a busy service is not
        // reported.
        if (_activity != null)
            await (
                result.Problem switch
                {
                    DeepLProblem.None => _activity.SucceededAsync(HttpClientName, ct),
                    DeepLProblem.BadKey or DeepLProblem.QuotaUsed =>
                        _activity.FailedAsync(HttpClientName, true, ct),
                    DeepLProblem.Failed => _activity.FailedAsync(HttpClientName, false, ct),
                    _ => Task.CompletedTask,
                }
            );

        return result;
    }

    private async Task<(DeepLProblem Problem, IReadOnlyList<string>? Texts)> RequestAsync(
        DeepLSettings settings,
        List<string> texts,
        CancellationToken ct,
        string tagHandling
    )
    {
        // A free key goes to the free endpoint; any other key goes to the paid one.
        var client = _http.CreateClient(HttpClientName);
        var url = settings.IsFree ? FreeUrl : ProUrl;
        // A base address given to the named client (setting DeepL:BaseUrl) stands in for DeepL's host.
        if (client.BaseAddress is { } host) url = new Uri(host, new Uri(url).AbsolutePath).ToString();
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            url
        )
        {
            Content = JsonContent.Create(
                new DeepLRequest(
                    texts,
                    SourceLang: "NL",
                    TargetLang: "EN-GB",
                    tagHandling,
                    IgnoreTags: ["ph"],
                    PreserveFormatting: true
                )
            ),
        };
        // Trim removes white space picked up when the key was pasted; without validation, the
        // header value is added exactly as built.
        request.Headers.TryAddWithoutValidation(
            "Authorization",
            $"DeepL-Auth-Key {settings.ApiKey.Trim()}"
        );

        try
        {
            using var response = await client.SendAsync(request, ct);

            // 401 and 403 mean a refused key, 456 a used-up quota.
            if (
                response.StatusCode == System.Net.HttpStatusCode.Forbidden
                || response.StatusCode == System.Net.HttpStatusCode.Unauthorized
            )
                return (DeepLProblem.BadKey, Array.Empty<string>());

            if ((int)response.StatusCode == 456)
                return (DeepLProblem.QuotaUsed, Array.Empty<string>());

            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                return (DeepLProblem.TooMany, Array.Empty<string>());

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("DeepL answered {Status}.", (int)response.StatusCode);
                return (DeepLProblem.Failed, Array.Empty<string>());
            }

            // A body that is not valid JSON throws JsonException, which the catch below turns into
            // Failed.
            var body = await response.Content.ReadFromJsonAsync<DeepLResponse>(ct);
            // It has to return exactly as many texts as were sent. If it
            // does not, the lines will not fit together back: it is then
            // better to translate nothing than to translate the wrong
            // line.
            if (body?.Translations == null || body.Translations.Count != texts.Count)
                return (DeepLProblem.Failed, Array.Empty<string>());

            // A null text becomes an empty string, so a line can come back blank but never null.
            return (DeepLProblem.None, [.. body.Translations.Select(t => t.Text ?? "")]);
        }
        // The timeout, DNS and a refused connection are one system
        // error; cancellation is not: then the mailing is no longer
        // viewed.
        catch (Exception ex)
            when (
                (
                    ex is HttpRequestException
                    or TaskCanceledException
                    or System.Text.Json.JsonException
                )
                && !ct.IsCancellationRequested
            )
        {
            // What went wrong goes to the log.
            _logger.LogWarning(ex, "DeepL could not be reached.");
            return (DeepLProblem.Failed, Array.Empty<string>());
        }
    }

    // A number in the tag is what ties it back to the place of its
    // template tag: with two template tags next to each other and no
    // number, the second could come back in the place of the first.

    /// <summary>The template tags of one line, each replaced by a tag that DeepL does not look at.</summary>
    internal static (string Line, List<string> Placeholders) Protect(string line)
    {
        var placeholders = new List<string>();
        var result = new StringBuilder();
        var position = 0;

        foreach (Match match in MailingTemplates.Pattern.Matches(line))
        {
            // The text between tags is HTML-encoded, because DeepL reads it as XML; a "<" or "&"
            // in the mailing would otherwise break the markup.
            result.Append(System.Net.WebUtility.HtmlEncode(line[position..match.Index]));
            placeholders.Add(MailingTemplates.InLanguage(match.Groups[1].Value, "en") ?? match.Value);
            result.Append($"<ph i=\"{placeholders.Count - 1}\"/>");
            // Matches come in order without overlap, so position only ever moves forward.
            position = match.Index + match.Length;
        }

        result.Append(System.Net.WebUtility.HtmlEncode(line[position..]));
        return (result.ToString(), placeholders);
    }

    /// <summary>The translation of one line, back with its template tags. The letters around them stay DeepL's.</summary>
    internal static string Restore(string xml, List<string> placeholders, string leading)
    {
        // Placeholders first become markers bounded by \0, so that the next step, which strips all
        // tags, leaves them alone; a mailing line does not hold \0 of its own.
        var text = PlaceholderTag().Replace(
            xml,
            m =>
            {
                var attribute = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                return int.TryParse(attribute, out var number)
                    && number >= 0
                    && number < placeholders.Count
                    ? $"\0{number}\0"
                    : "";
            }
        );

        // Any other tag is dropped and the entities are decoded; then the
        // template tags go back in.
        text = System.Net.WebUtility.HtmlDecode(OtherTag().Replace(text, ""));
        // Parse cannot fail and the index is in range, because only numbers checked above were
        // written as markers.
        text = Marker().Replace(
            text,
            m => placeholders[int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)]
        );
        // Cleaning and then putting spaces for line endings keeps the result on one line, so the
        // body's line count stays the same.
        return leading + MailingTemplates.Clean(text).ReplaceLineEndings(" ");
    }

    /// <summary>The white space a paragraph stands behind.</summary>
    private static string Leading(string line) =>
        line[..(line.Length - line.TrimStart(' ', '\t').Length)];

    /// <summary>
    /// A placeholder as DeepL returns it: self-closing or as an empty
    /// pair, with the index of the template tag in its attribute.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"<ph\s+i=""(\d+)""\s*/>|<ph\s+i=""(\d+)""\s*>\s*</ph>",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant
    )]
    private static partial System.Text.RegularExpressions.Regex PlaceholderTag();

    /// <summary>Any other tag, attributes and all.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"<[^>]*>",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant
    )]
    private static partial System.Text.RegularExpressions.Regex OtherTag();

    /// <summary>Where a template tag goes back in.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"\0(\d+)\0",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant
    )]
    private static partial System.Text.RegularExpressions.Regex Marker();

    private sealed record DeepLRequest(
        [property: JsonPropertyName("text")] List<string> Text,
        [property: JsonPropertyName("source_lang")] string SourceLang,
        [property: JsonPropertyName("target_lang")] string TargetLang,
        [property: JsonPropertyName("tag_handling")] string TagHandling,
        [property: JsonPropertyName("ignore_tags")] List<string> IgnoreTags,
        [property: JsonPropertyName("preserve_formatting")] bool PreserveFormatting
    );

    private sealed class DeepLResponse
    {
        [JsonPropertyName("translations")]
        public List<DeepLTranslation>? Translations { get; set; }
    }

    private sealed class DeepLTranslation
    {
        [JsonPropertyName("text")]
        public string? Text { get; set; }
    }
}
