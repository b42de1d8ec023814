using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Integrations;

namespace CustomerPortal.Services.Bag;

/// <summary>
/// Calls the BAG API Individual Queries v2.
/// <para>
/// Authentication is one <c>X-Api-Key</c> header. The key comes from <c>Settings</c> at call
/// time, so saving it in Setup works immediately. Called server-side only: the browser never
/// holds or sees the key.
/// </para>
/// </summary>
/// <remarks>
/// <para>
/// Nothing here retries on 429.
/// </para>
/// <para>
/// The <c>/adressen?exacteMatch=true</c> answers carry no geometry; <c>geometrie</c> is read
/// only from the <c>/panden/{id}</c> detail. The panden are the only part that can need a loop,
/// so they come last and at most five of them are read.
/// </para>
/// </remarks>
public partial class BagApi
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<BagApi> _logger;
    private readonly IntegrationActivity? _activity;

    public const string HttpClientName = "bag-api";
    public const string BaseAddress = "https://api.bag.kadaster.nl/lvbag/individuelebevragingen/v2/";
    public const string ProductUrl = "https://www.kadaster.nl/zakelijk/producten/adressen-en-gebouwen/bag-api-individuele-bevragingen";
    public const string DocsUrl = "https://github.com/lvbag/BAG-API";
    public const string ViewerUrl = "https://bagviewer.kadaster.nl/lvbag/bag-viewer/?objectId=";

    public BagApi(IHttpClientFactory httpFactory, ILogger<BagApi> logger, IntegrationActivity? activity = null) =>
        (_httpFactory, _logger, _activity) = (httpFactory, logger, activity);

    /// <summary>
    /// Splits a house number that was typed as one field, e.g. "110H" into 110 plus the
    /// letter "H", or "110-2" into 110 plus the addition "2". The invoice form asks for them
    /// separately.
    /// </summary>
    public static (int Number, string? Letter, string? Addition)? SplitHouseNumber(string? text, string? addition = null)
    {
        // A null or blank text becomes an empty string, which the pattern rejects, so the result
        // is null rather than an exception.
        Match match = HouseNumberPattern().Match((text ?? "").Trim());
        // NumberStyles.None admits digits only; together with the 1..99999 range this turns "0"
        // and an empty first group into null.
        if (!match.Success || !int.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int number) || number is < 1 or > 99999)
        {
            return null;
        }
        // An empty captured letter is treated as no letter, so a caller never gets "" back.
        string? letter = match.Groups[2].Success && match.Groups[2].Value.Length > 0
                       ? match.Groups[2].Value.ToUpperInvariant()
                       : null;
        // Whatever follows the number and optional letter becomes the addition once spaces and
        // dashes are trimmed, e.g. "110-2" leaves "2".
        string rest = match.Groups[3].Value.Trim([' ', '-']);
        // An addition passed separately wins over the rest of the typed field; the typed rest is
        // then ignored.
        string? extra = string.IsNullOrWhiteSpace(addition) ? rest : addition.Trim([' ', '-']);
        extra = extra is { Length: > 0 } ? extra : null;

        // A single trailing letter such as "110H" is a letter. The BAG's separate addition
        // field holds up to four characters, so a longer "addition" can only be a mistake
        // — drop it rather than send something the BAG will refuse.
        if (letter is null && extra is { Length: 1 } && char.IsAsciiLetter(extra[0]))
        {
            return (number, extra.ToUpperInvariant(), null);
        }
        return (number, letter, extra is { Length: <= 4 } ? extra : null);
    }

    /// <summary>
    /// The lookahead stops "110AB" from taking "A" as the letter; then "AB" is left in the rest as
    /// a two-character addition.
    /// </summary>
    [GeneratedRegex(@"^(\d{1,5})\s*([A-Za-z](?![A-Za-z]))?\s*(.*)$")]
    private static partial Regex HouseNumberPattern();

    /// <summary>
    /// Cheapest request the service allows, used by Setup and by the Integrations screen:
    /// one fixed address, no side effect. A 404 still means the key was accepted, so the
    /// answer is the problem alone — no address from the customer's file is sent for this.
    /// </summary>
    public async Task<(BagProblem Problem, string? Detail)> TestConnectionAsync(BagSettings settings, CancellationToken ct)
    {
        (BagProblem problem, _) = await GetAsync(settings, "adressen?postcode=7311KZ&huisnummer=1&exacteMatch=true", ct);
        return (problem, null);
    }

    /// <summary>
    /// Resolves postcode + house number to a BAG address. It never throws on a failed call —
    /// any other failure is <see cref="BagProblem.Unavailable"/>.
    /// </summary>
    public async Task<(BagProblem Problem, BagAddress? Address)> FindAddressAsync(BagSettings settings, string? postcode, string? houseNumber, string? addition, CancellationToken ct)
    {
        // The register is queried with the postcode without its space, e.g. "7311 KZ" becomes
        // "7311KZ"; the final match compares against this form.
        string? code = DutchNumbers.NormalizePostcode(postcode, "NL")?.Replace(" ", "");
        (int number, string? letter, string? addtn)? split = code is null ? null : SplitHouseNumber(houseNumber, addition);
        if (split is null)
        {
            return (BagProblem.NotFound, null);
        }
        (int number, string? letter, string? addtn) = split.Value;
        // Letter and addition are escaped because they come from user input; the number and
        // postcode are already reduced to digits and letters.
        string url = $"adressen?postcode={code}&huisnummer={number.ToString(System.Globalization.CultureInfo.InvariantCulture)}&exacteMatch=true"
            + (letter is null ? "" : "&huisletter=" + Uri.EscapeDataString(letter))
            + (addtn is null ? "" : "&huisnummertoevoeging=" + Uri.EscapeDataString(addtn));
        (BagProblem problem, JsonElement? body) = await GetAsync(settings, url, ct);
        if (problem != BagProblem.None)
        {
            return (problem, null);
        }
        // Only an address whose postcode equals the one asked for is accepted, even on a
        // successful answer; anything else counts as NotFound.
        BagAddress? match = ReadAddresses(body!.Value).FirstOrDefault(a => string.Equals(a.Postcode, code, StringComparison.OrdinalIgnoreCase));
        return match is null ? (BagProblem.NotFound, null) : (BagProblem.None, match);
    }

    /// <summary>
    /// Address plus the three things below it: the nummeraanduiding status, the
    /// verblijfsobject and up to five panden. The calls are made one after another.
    /// </summary>
    public async Task<(BagProblem Problem, BagDetails? Details)> DetailsAsync(BagSettings settings, string? postcode, string? houseNumber, string? addition, CancellationToken ct)
    {
        (BagProblem problem, BagAddress? address) = await FindAddressAsync(settings, postcode, houseNumber, addition, ct);
        // Any failure of the address lookup ends here, so the detail calls below run only for a
        // found address.
        if (address is null)
        {
            return (problem, null);
        }

        string? status = null;
        // A failed status call leaves status null rather than failing the whole result.
        if (address.NummeraanduidingId is { } nummeraanduidingId && SafeId(nummeraanduidingId) &&
            await GetAsync(settings, "nummeraanduidingen/" + nummeraanduidingId, ct) is (BagProblem.None, { } doc))
        {
            status = Text(Inner(doc, "nummeraanduiding"), "status");
        }

        BagVerblijfsobject? vbo = null;
        if (address.AdresseerbaarObjectId is { } objectId && SafeId(objectId) &&
            await GetAsync(settings, "verblijfsobjecten/" + objectId, ct) is (BagProblem.None, { } vboDoc))
        {
            vbo = ReadVerblijfsobject(vboDoc);
        }

        var panden = new List<BagPand>();
        // At most five panden are fetched, one after another, so a single lookup makes at most
        // eight calls.
        foreach (string pandId in address.PandIds.Where(SafeId).Take(5))
        {
            if (await GetAsync(settings, "panden/" + pandId, ct) is (BagProblem.None, { } panDoc)
                && ReadPand(panDoc) is { } pand)
            {
                panden.Add(pand);
            }
        }

        // The result is None even when some detail calls failed; missing parts are simply null or
        // absent.
        return (BagProblem.None, new BagDetails(address, status, vbo, panden));
    }

    /// <summary>
    /// Ids come out of the BAG's own answers and are reused as path segments. They are
    /// digits; anything else is skipped rather than interpolated.
    /// </summary>
    private static bool SafeId(string id) => id.Length is > 0 and <= 16 && id.All(char.IsAsciiDigit);

    private async Task<(BagProblem Problem, JsonElement? Root)> GetAsync(BagSettings settings, string relative, CancellationToken ct)
    {
        (BagProblem problem, JsonElement? root) = await RequestAsync(settings, relative, ct);
        if (_activity is not null)
        {
            // NotFound counts as success because the key was accepted; only 401/403 is reported as
            // a key failure. NotConfigured records nothing.
            await (problem switch
            {
                BagProblem.None or BagProblem.NotFound => _activity.SucceededAsync("bag", ct),
                BagProblem.Unauthorized                => _activity.FailedAsync("bag", true, ct),
                BagProblem.Unavailable                 => _activity.FailedAsync("bag", false, ct),
                _                                      => Task.CompletedTask,
            });
        }
        return (problem, root);
    }

    private async Task<(BagProblem Problem, JsonElement? Root)> RequestAsync(BagSettings settings, string relative, CancellationToken ct)
    {
        // No request is made without a key, so a blank key never reaches the service.
        if (!settings.IsConfigured || string.IsNullOrWhiteSpace(settings.ApiKey))
        {
            return (BagProblem.NotConfigured, null);
        }
        HttpClient client = _httpFactory.CreateClient(HttpClientName);
        // The timeout is set on each client the factory hands out; an expiry surfaces as
        // TaskCanceledException and becomes Unavailable.
        client.Timeout = TimeSpan.FromSeconds(8);
        using var request = new HttpRequestMessage(HttpMethod.Get, relative);
        request.Headers.TryAddWithoutValidation("X-Api-Key", settings.ApiKey);
        // Asks for coordinates in the Dutch national grid, so the footprint ring read from panden
        // is in metres, not degrees.
        request.Headers.TryAddWithoutValidation("Accept-Crs", "epsg:28992");
        try
        {
            using HttpResponseMessage response = await client.SendAsync(request, ct);
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return (BagProblem.NotFound, null);
            }
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            {
                return (BagProblem.Unauthorized, null);
            }
            if (!response.IsSuccessStatusCode)
            {
                // 429 has no special handling on purpose — see the class remarks. A validation
                // that cannot reach the BAG behaves exactly like one that did not answer, so
                // the address lookup falls back to PDOK.
                return (BagProblem.Unavailable, null);
            }
            using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            // The root is cloned because the document is disposed when this method returns.
            return (BagProblem.None, document.RootElement.Clone());
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            _logger.LogWarning(ex, "BAG API request failed");
            return (BagProblem.Unavailable, null);
        }
    }

    /// <summary>
    /// One sentence per failure, no exception text. The message can name the API and the kind
    /// of failure; it must not echo anything that came back from the call or the key.
    /// </summary>
    public static string Message(BagProblem problem) => problem switch
    {
        BagProblem.NotConfigured => "No BAG API key is saved.",
        BagProblem.Unauthorized  => "The Kadaster did not accept the BAG API key.",
        BagProblem.NotFound      => "The BAG has no address for this postcode and house number.",
        _                        => "The BAG API could not be reached. Try again later.",
    };

    // ---- reading responses -----------------------------------------------------------------

    /// <summary>Pure, no HttpClient — testable from a saved JSON body.</summary>
    public static List<BagAddress> ReadAddresses(JsonElement root)
    {
        var result = new List<BagAddress>();
        if (!root.TryGetProperty("_embedded", out JsonElement embedded)
            || !embedded.TryGetProperty("adressen", out JsonElement adressen)
            || adressen.ValueKind != JsonValueKind.Array)
        {
            return result;
        }
        foreach (JsonElement a in adressen.EnumerateArray())
        {
            string? street = Text(a, "openbareRuimteNaam") ?? Text(a, "korteNaam");
            string? city = Text(a, "woonplaatsNaam");
            string? postcode = Text(a, "postcode");
            // An entry missing street, city, postcode or a numeric house number is skipped, not
            // returned half-filled.
            if (street is null || city is null || postcode is null || !a.TryGetProperty("huisnummer", out JsonElement number) || number.ValueKind != JsonValueKind.Number)
            {
                continue;
            }
            List<string> panden = a.TryGetProperty("pandIdentificaties", out JsonElement arr) && arr.ValueKind == JsonValueKind.Array
                ? arr.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList()
                : [];
            // GetInt32 throws if the number has a fraction or exceeds the int range.
            result.Add(new BagAddress(street, number.GetInt32(),
                Text(a, "huisletter"), Text(a, "huisnummertoevoeging"), postcode, city,
                Text(a, "nummeraanduidingIdentificatie"), Text(a, "adresseerbaarObjectIdentificatie"), panden));
        }
        return result;
    }

    /// <summary>
    /// Reads the identification, area, uses and status of a verblijfsobject.
    /// </summary>
    public static BagVerblijfsobject? ReadVerblijfsobject(JsonElement root)
    {
        JsonElement doc = Inner(root, "verblijfsobject");
        if (Text(doc, "identificatie") is not { } id)
        {
            return null;
        }
        // A non-numeric area is read as unknown rather than zero.
        int? area = doc.TryGetProperty("oppervlakte", out JsonElement o) && o.ValueKind == JsonValueKind.Number ? o.GetInt32() : null;
        List<string> uses = doc.TryGetProperty("gebruiksdoelen", out JsonElement g) && g.ValueKind == JsonValueKind.Array
            ? g.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList()
            : [];
        return new BagVerblijfsobject(id, area, uses, Text(doc, "status"));
    }

    /// <summary>
    /// Reads the identification, original construction year, status and the outer ring of
    /// the footprint of a pand.
    /// </summary>
    public static BagPand? ReadPand(JsonElement root)
    {
        JsonElement doc = Inner(root, "pand");
        if (Text(doc, "identificatie") is not { } id)
        {
            return null;
        }
        // The construction year may arrive as a number or a digit string; any other form gives
        // null.
        int? year = !doc.TryGetProperty("oorspronkelijkBouwjaar", out JsonElement y) ? null
                  : y.ValueKind == JsonValueKind.Number ? y.GetInt32()
                  : int.TryParse(y.GetString(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int parsed) ? parsed
                  : null;

        var ring = new List<(double X, double Y)>();
        if (doc.TryGetProperty("geometrie", out JsonElement g) && g.TryGetProperty("coordinates", out JsonElement coordinates)
            && coordinates.ValueKind == JsonValueKind.Array && coordinates.GetArrayLength() > 0)
        {
            // coordinates[0] is the outer ring of the first polygon.
            JsonElement first = coordinates[0];
            if (first.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement point in first.EnumerateArray())
                {
                    // Points with fewer than two numeric coordinates are dropped, so the ring can
                    // be shorter than the source.
                    if (point.ValueKind == JsonValueKind.Array && point.GetArrayLength() >= 2
                        && point[0].ValueKind == JsonValueKind.Number && point[1].ValueKind == JsonValueKind.Number)
                    {
                        ring.Add((point[0].GetDouble(), point[1].GetDouble()));
                    }
                }
            }
        }
        return new BagPand(id, year, Text(doc, "status"), ring);
    }

    /// <summary>Unwraps <c>{"name": {...}}</c> when present; otherwise returns the root itself.</summary>
    private static JsonElement Inner(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out JsonElement inner) && inner.ValueKind == JsonValueKind.Object ? inner : root;

    /// <summary>
    /// An empty string is returned as null, so callers test only for null.
    /// </summary>
    private static string? Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() is { Length: > 0 } s ? s : null
            : null;
}
