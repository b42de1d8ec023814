using System.Net;
using System.Text.Json;
using CustomerPortal.Services.Integrations;
using Microsoft.Extensions.Caching.Memory;

namespace CustomerPortal.Services.Woz;

/*
 * The Dutch WOZ value.
 *
 * WOZ-API.NL returns both the collection of objects and the matching WOZ
 * values from a single GET with an X-Api-Key header. The lookup is bought: the
 * API needs an account with credits.
 *
 * A WOZ value is published once a year for a whole year, so an answer, found
 * or not found, is cached for a day.
 */
public class WozClient(
    IHttpClientFactory httpFactory,
    WozSettingsStore settingsStore,
    IMemoryCache cache,
    WozThrottle throttle,
    ILogger<WozClient> logger,
    IntegrationActivity? activity = null)
{
    // The HttpClient name registered for DI.
    public const string HttpClientName = "woz";

    // The API root; the setting Woz:BaseUrl points it elsewhere at start.
    public static string BaseUrl { get; set; } = "https://woz-api.nl";
    public const string SiteUrl = "https://woz-api.nl";
    public const string DocsUrl = "https://wozapi.github.io/";
    public const string SpecUrl = "https://woz-api.nl/swagger/index.html";
    public const string PricesUrl = "https://woz-api.nl/woz-api-prijs";
    public const string PublicLookupUrl = "https://www.wozwaardeloket.nl/";

    // A WOZ value is set once a year, for the whole year.
    private static readonly TimeSpan CacheFor = TimeSpan.FromHours(24);

    // The text shown for a failure.
    public static string Message(WozProblem problem) => problem switch
    {
        WozProblem.NotConfigured => "The WOZ API is not set up. An owner adds the WOZ-API.NL key on Integrations > WOZ API.",
        WozProblem.InvalidAddress => "Enter a Dutch postcode (1234 AB) and a house number.",
        WozProblem.InvalidKey => "WOZ-API.NL did not accept the API key.",
        WozProblem.NoAccess => "The API key has no access to this lookup.",
        WozProblem.NoCredits => "The WOZ-API.NL account has no credits left. An owner buys credits on woz-api.nl.",
        WozProblem.NotFound => "WOZ-API.NL found no WOZ value for this address.",
        WozProblem.BadRequest => "WOZ-API.NL did not understand the question.",
        WozProblem.RateLimited => "WOZ-API.NL asks to wait a moment. Try again in a minute.",
        WozProblem.TooManyLookups => "Too many WOZ lookups in a short time. Try again in a few minutes.",
        WozProblem.Unavailable => "The WOZ API cannot be reached right now. Try again later.",
        _ => ""
    };

    // The WOZ objects for a question, from the cache or from WOZ-API.NL.
    public async Task<WozResult> SearchAsync(WozQuery query, string user, CancellationToken ct = default)
    {
        // Settings are read on every search, so a key saved on the settings page applies to the
        // next lookup.
        var settings = await settingsStore.GetAsync(ct);
        if (!settings.IsConfigured)
            return new WozResult([], WozProblem.NotConfigured);

        // The cache key is the full request URL, so each distinct question (for example one with a
        // house letter and one without) gets its own entry.
        var url = BaseUrl + query.PathAndQuery();
        var cacheKey = "woz:" + url;

        // A WOZ value is published once a year, so a day of cache loses nothing.
        if (cache.TryGetValue(cacheKey, out List<WozObject>? hit) && hit != null)
            return new WozResult(hit, hit.Count == 0 ? WozProblem.NotFound : WozProblem.None, null, FromCache: true);

        // The throttle is taken on a live ask, not on the cache hit.
        if (!throttle.TryTake(user))
            return new WozResult([], WozProblem.TooManyLookups);

        // The body is empty unless the problem is None, so Read only ever sees a successful
        // answer.
        var (body, problem, detail) = await GetAsync(settings, url, ct);
        var rows = problem == WozProblem.None ? Read(body, query) : [];
        if (problem == WozProblem.None && rows.Count == 0)
            problem = WozProblem.NotFound;
        // Only real answers are cached. A missing key, no credits, rate limiting or an outage is
        // never cached, so the next ask tries again.
        if (problem is WozProblem.None or WozProblem.NotFound)
            cache.Set(cacheKey, rows, CacheFor);

        return new WozResult(rows, problem, detail);
    }

    // Checks the settings against WOZ-API.NL and reads the credits left.
    public async Task<(WozProblem Problem, string? Detail, long? Credits)>
        TestConnectionAsync(WozSettings settings, CancellationToken ct = default)
    {
        if (!settings.IsConfigured)
            return (WozProblem.NotConfigured, null, null);

        // The credits check also goes through GetAsync, so a bad key found here is recorded in the
        // integration activity as well.
        var (body, problem, detail) = await GetAsync(settings, BaseUrl + "/Api/Credits", ct);
        return (problem, detail, problem == WozProblem.None ? ReadCredits(body) : null);
    }

    private async Task<(string body, WozProblem problem, string? detail)> GetAsync(
        WozSettings settings, string url, CancellationToken ct)
    {
        // This reports the outcome to the integration activity when one is supplied. The result is
        // returned unchanged either way.
        var result = await RequestAsync(settings, url, ct);
        if (activity != null)
            switch (result.problem)
            {
                // NotFound counts as success because the service answered normally.
                case WozProblem.None or WozProblem.NotFound:
                    await activity.SucceededAsync(HttpClientName, ct);
                    break;
                // A key, access or credits problem will not clear by retrying, so it is reported
                // as fatal.
                case WozProblem.InvalidKey or WozProblem.NoAccess or WozProblem.NoCredits:
                    await activity.FailedAsync(HttpClientName, keyRefused: true, ct: ct);
                    break;
                // BadRequest and RateLimited fall through unrecorded. They come from this question
                // or from load, not from the integration's health.
                case WozProblem.Unavailable:
                    await activity.FailedAsync(HttpClientName, keyRefused: false, ct: ct);
                    break;
            }
        return result;
    }

    private async Task<(string body, WozProblem problem, string? detail)> RequestAsync(
        WozSettings settings, string url, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("X-Api-Key", settings.ApiKey);
            request.Headers.Accept.ParseAdd("application/json");

            using var response = await httpFactory.CreateClient(HttpClientName).SendAsync(request, ct);
            // The body is read before the status check so that a refused answer can still yield
            // its reason.
            var body = await response.Content.ReadAsStringAsync(ct);
            if (response.IsSuccessStatusCode)
                return (body, WozProblem.None, null);

            var problem = response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => WozProblem.InvalidKey,
                HttpStatusCode.PaymentRequired => WozProblem.NoCredits,
                HttpStatusCode.Forbidden => WozProblem.NoAccess,
                HttpStatusCode.NotFound => WozProblem.NotFound,
                HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity => WozProblem.BadRequest,
                HttpStatusCode.TooManyRequests => WozProblem.RateLimited,
                _ => WozProblem.Unavailable
            };
            // On failure the body is dropped. Only a short detail (at most 200 characters) travels
            // on.
            return ("", problem, ReadError(body));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            logger.LogWarning(ex, "WOZ API request failed");
            return ("", WozProblem.Unavailable, null);
        }
    }

    // One WozObject from an answer: the identifier, the municipality in charge,
    // and the WOZ values. An answer with nothing usable yields an empty list
    // which callers treat as not found.
    public static List<WozObject> Read(string json, WozQuery? query = null)
    {
        // A blank body yields the empty list, which SearchAsync turns into NotFound.
        if (string.IsNullOrWhiteSpace(json)) return [];

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return [];

            var bag = Prop(root, "bag");
            var wozObject = Prop(root, "wozObject");

            // The value history.
            var values = new List<WozWaarde>();
            // Entries whose date or amount cannot be read are still kept, with that field null.
            if (Prop(root, "wozWaardes") is { ValueKind: JsonValueKind.Array } histories)
                foreach (var entry in histories.EnumerateArray())
                    values.Add(new WozWaarde
                    {
                        Waardepeildatum = Str(Prop(entry, "peildatum")) is { } peildatum
                            && DateOnly.TryParse(peildatum.Length >= 10 ? peildatum[..10] : peildatum,
                                System.Globalization.CultureInfo.InvariantCulture, out var date)
                            ? date
                            : null,
                        VastgesteldeWaarde = Long(Prop(entry, "vastgesteldeWaarde"))
                    });

            // With no values and no object number there is nothing to show, so this is treated as
            // not found.
            if (values.Count == 0 && Str(Prop(wozObject, "wozobjectnummer")) == null) return [];

            var gemeente = Prop(Prop(root, "subsidietoets"), "gemeente");
            return
            [
                new WozObject
                {
                    Identificatie = Str(Prop(wozObject, "wozobjectnummer")),
                    Grondoppervlakte = (int?)Long(Prop(wozObject, "grondoppervlakte")),
                    Aanduiding = new WozAanduiding
                    {
                        Straat = Str(Prop(bag, "straatnaam")),
                        Huisnummer = (int?)Long(Prop(bag, "huisnummer")) ?? query?.Huisnummer,
                        Huisletter = query?.Huisletter,
                        Huisnummertoevoeging = query?.Huisnummertoevoeging,
                        Postcode = Str(Prop(bag, "postcode")) ?? query?.Postcode,
                        Woonplaats = Str(Prop(bag, "woonplaatsnaam")),
                        NummeraanduidingIdentificatie = Str(Prop(bag, "nummeraanduidingId")),
                        Locatieomschrijving = bag == null ? Str(Prop(root, "adres")) : null
                    },
                    VerantwoordelijkeGemeente = gemeente is { ValueKind: JsonValueKind.Object }
                        ? new WozWaardetabel(Str(Prop(gemeente, "code")), Str(Prop(gemeente, "naam")))
                        : null,
                    Bouwjaar = (int?)Long(Prop(bag, "bouwjaar")),
                    Oppervlakte = (int?)Long(Prop(bag, "oppervlakte")),
                    Gebruiksdoelen = Prop(bag, "gebruiksdoelen") is { ValueKind: JsonValueKind.Array } doelen
                        ? doelen.EnumerateArray().Select(Str).OfType<string>().ToList()
                        : null,
                    Waarden = values
                }
            ];
        }
        catch (JsonException)
        {
            // Malformed JSON counts as nothing usable, so the caller reports NotFound instead of
            // throwing.
            return [];
        }
    }

    // The credits in a credits answer; null when the body held none. The
    // property is a number, but a figure sent as a string is read too.
    public static long? ReadCredits(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return Long(Prop(document.RootElement, "credits"));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // The reason an answer gives for refusing, pulled out of a problem body.
    // The body is WOZ-API.NL's to write, so it is read defensively.
    public static string? ReadError(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // The code comes first, then fout, or title when there is no fout. For example, code
            // "E1" and fout "x" give "E1 x".
            var parts = new[] { Str(Prop(root, "code")), Str(Prop(root, "fout")) ?? Str(Prop(root, "title")) }
                .Where(s => !string.IsNullOrWhiteSpace(s));
            var detail = string.Join(" ", parts);
            // This is capped at 200 characters so a long body cannot flood the message.
            return detail.Length == 0 ? null : detail.Length > 200 ? detail[..200] : detail;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // A property by name, ignoring case, or null.
    private static JsonElement? Prop(JsonElement? e, string name)
    {
        // A JSON null counts as missing, so callers can chain Prop through absent objects.
        if (e is not { ValueKind: JsonValueKind.Object }) return null;
        foreach (var p in e.Value.EnumerateObject())
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                return p.Value.ValueKind == JsonValueKind.Null ? null : p.Value;
        return null;
    }

    // Non-empty text, or null. A number is read as its digits.
    private static string? Str(JsonElement? e) => e?.ValueKind switch
    {
        JsonValueKind.String => e.Value.GetString()?.Length > 0 ? e.Value.GetString() : null,
        JsonValueKind.Number => e.Value.GetRawText(),
        _ => null
    };

    /// <summary>
    /// This overload lets Str be used as a method group in Select over array items.
    /// </summary>
    private static string? Str(JsonElement e) => Str((JsonElement?)e);

    private static long? Long(JsonElement? e) => e?.ValueKind switch
    {
        JsonValueKind.Number when e.Value.TryGetDecimal(out var d) => (long)decimal.Round(d),
        JsonValueKind.String when long.TryParse(e.Value.GetString(),
            System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var l) => l,
        _ => null
    };
}
