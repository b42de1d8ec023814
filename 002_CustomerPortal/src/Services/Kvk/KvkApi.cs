using System.Globalization;
using System.Net;
using System.Text.Json;
using CustomerPortal.Data;
using CustomerPortal.Services.Companies;
using CustomerPortal.Services.Imports;
using CustomerPortal.Services.Integrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace CustomerPortal.Services.Kvk;

/// <summary>
/// The single way to call the KVK registration API.
///
/// One HTTP client, one authentication header, one place that turns a KVK answer into portal data. Every call is
/// counted per month, API and environment.
///
/// A key or subscription the portal will not use is reported back; a question that fails while the key works
/// (a slow minute, a register that is down) is reported as unavailable. The stored key never leaves
/// the server: everything this class returns is public company data.
/// </summary>
public class KvkApi
{
    private readonly IHttpClientFactory httpFactory;
    private readonly KvkSettingsStore settingsStore;
    private readonly AppDbContext db;
    private readonly IMemoryCache cache;
    private readonly KvkThrottle throttle;
    private readonly TimeProvider clock;
    private readonly ILogger<KvkApi> logger;
    private readonly IntegrationActivity? activity;

    public KvkApi(
        IHttpClientFactory httpFactory,
        KvkSettingsStore settingsStore,
        AppDbContext db,
        IMemoryCache cache,
        KvkThrottle throttle,
        TimeProvider clock,
        ILogger<KvkApi> logger,
        IntegrationActivity? activity = null)
    {
        this.httpFactory = httpFactory;
        this.settingsStore = settingsStore;
        this.db = db;
        this.cache = cache;
        this.throttle = throttle;
        this.clock = clock;
        this.logger = logger;
        this.activity = activity;
    }

    /// <summary>The HttpClient the API is called through. Each product call goes through SendAsync below, so every one is counted.</summary>
    public const string HttpClientName = "kvk";

    /// <summary>The production base address of the KVK API.</summary>
    public static string ProductionBase = "https://api.kvk.nl/api/";

    /// <summary>The test base address of the KVK API.</summary>
    public static string TestBase = "https://api.kvk.nl/test/api/";

    /// <summary>The key of the public KVK test environment.</summary>
    public const string PublicTestApiKey = "<kvk-test-api-key>";

    /// <summary>The KVK number asked for when a connection is tested.</summary>
    public const string TestKvkNumber = "69599084";

    /// <summary>The API names the portal counts queries under.</summary>
    public const string BasisprofielApi = "basisprofiel";

    public const string ZoekenApi = "zoeken";

    public const string VestigingenApi = "vestigingen";

    public const string VestigingsprofielApi = "vestigingsprofiel";

    /// <summary>
    /// Any environment other than Production goes to the test address.
    /// </summary>
    public static string BaseFor(KvkEnvironment environment) => environment == KvkEnvironment.Production ? ProductionBase : TestBase;

    /// <summary>The text shown to the user for a problem with the KVK API; empty when there is none.</summary>
    public static string Message(KvkProblem problem) => problem switch
    {
        KvkProblem.NotConfigured => "The KVK API is not set up yet. An owner can add the API key under Integrations > KVK API.",
        KvkProblem.InvalidKey => "KVK did not accept the API key. Check the key and the environment under Integrations > KVK API.",
        KvkProblem.NoAccess => "KVK refused the question: this API key has no access to this API. Check the subscription in the KVK Developer Portal.",
        KvkProblem.NotFound => "KVK has no registration with this number.",
        KvkProblem.BadRequest => "KVK did not accept the question. Check the KvK number or the search words.",
        KvkProblem.RateLimited => "KVK asks the portal to slow down. Wait a minute and try again.",
        KvkProblem.Unavailable => "KVK is not available at the moment. Try again later.",
        _ => "",
    };

    /// <summary>The stored KVK settings.</summary>
    public Task<KvkSettings> SettingsAsync(CancellationToken ct = default) => settingsStore.GetAsync(ct);

    /// <summary>
    /// The legal facts of a company, from the KVK Basisprofiel API: name, legal form, address, main branch, SBI
    /// activities and (optional) websites and total number of employees.
    /// </summary>
    public async Task<KvkResult<KvkCompany>> GetBasisprofielAsync(string kvkNumber, CancellationToken ct = default)
    {
        var settings = await settingsStore.GetAsync(ct);
        if (!settings.IsConfigured)
        {
            return new(null, KvkProblem.NotConfigured);
        }

        var number = DutchNumbers.NormalizeKvk(kvkNumber);
        if (number is null)
        {
            return new(null, KvkProblem.BadRequest);
        }

        // The environment is in every cache key, so a test answer is never served after switching
        // to production, or the other way round.
        var cacheKey = $"kvk:{settings.Environment}:{BasisprofielApi}:{number}";
        if (cache.TryGetValue<KvkCompany>(cacheKey, out var cached) && cached is not null)
        {
            return new(cached, KvkProblem.None);
        }

        var result = await GetJsonAsync(settings, BasisprofielApi, $"v1/basisprofielen/{number}", ct);
        var doc = result.Element;
        if (doc is null)
        {
            return new(null, result.Problem, result.Detail);
        }

        var profile = ReadBasisprofiel(doc.Value);
        if (profile is null)
        {
            // A 200 whose body has no readable kvkNummer is treated as not found, with any KVK
            // error text passed on.
            return new(null, KvkProblem.NotFound, ReadError(doc.Value));
        }

        // Only complete profiles are cached. Problems and NotFound are asked again on the next
        // call.
        cache.Set(cacheKey, profile, CacheFor);
        return new(profile, KvkProblem.None);
    }

    /// <summary>
    /// The branches of a company, from the KVK Vestigingen API: each branch with its branch number,
    /// main branch, commercial branch and address.
    /// </summary>
    public async Task<KvkResult<KvkBranchList>> GetVestigingenAsync(string kvkNumber, CancellationToken ct = default)
    {
        var settings = await settingsStore.GetAsync(ct);
        if (!settings.IsConfigured)
        {
            return new(null, KvkProblem.NotConfigured);
        }

        var number = DutchNumbers.NormalizeKvk(kvkNumber);
        if (number is null)
        {
            return new(null, KvkProblem.BadRequest);
        }

        var cacheKey = $"kvk:{settings.Environment}:{VestigingenApi}:{number}";
        if (cache.TryGetValue<KvkBranchList>(cacheKey, out var cached) && cached is not null)
        {
            return new(cached, KvkProblem.None);
        }

        var result = await GetJsonAsync(settings, VestigingenApi, $"v1/basisprofielen/{number}/vestigingen", ct);
        var doc = result.Element;
        if (doc is null)
        {
            return new(null, result.Problem, result.Detail);
        }

        var list = ReadVestigingen(doc.Value, number);
        // Unlike the profiles, a branch list is cached even when it is empty.
        cache.Set(cacheKey, list, CacheFor);
        return new(list, KvkProblem.None);
    }

    /// <summary>
    /// One branch of a company, from the KVK Vestigingsprofiel API: name, address, and whether the branch is
    /// cancelled in the register.
    /// </summary>
    public async Task<KvkResult<KvkBranchProfile>> GetVestigingsprofielAsync(string vestigingsnummer, CancellationToken ct = default)
    {
        var settings = await settingsStore.GetAsync(ct);
        if (!settings.IsConfigured)
        {
            return new(null, KvkProblem.NotConfigured);
        }

        var number = DutchNumbers.NormalizeVestigingsnummer(vestigingsnummer);
        if (number is null)
        {
            return new(null, KvkProblem.BadRequest);
        }

        var cacheKey = $"kvk:{settings.Environment}:{VestigingsprofielApi}:{number}";
        if (cache.TryGetValue<KvkBranchProfile>(cacheKey, out var cached) && cached is not null)
        {
            return new(cached, KvkProblem.None);
        }

        var result = await GetJsonAsync(settings, VestigingsprofielApi, $"v1/vestigingsprofielen/{number}", ct);
        var doc = result.Element;
        if (doc is null)
        {
            return new(null, result.Problem, result.Detail);
        }

        var profile = ReadVestigingsprofiel(doc.Value);
        if (profile is null)
        {
            return new(null, KvkProblem.NotFound, ReadError(doc.Value));
        }

        cache.Set(cacheKey, profile, CacheFor);
        return new(profile, KvkProblem.None);
    }

    /// <summary>
    /// Matches with a trading or company name, the KVK Zoeken API. <paramref name="name"/> is needed, an optional
    /// <paramref name="city"/> narrows it down. Every match is shown with the kind of registration behind it.
    /// </summary>
    public async Task<KvkResult<List<KvkSearchResult>>> SearchAsync(string name, string? city, CancellationToken ct = default)
    {
        var settings = await settingsStore.GetAsync(ct);
        if (!settings.IsConfigured)
        {
            return new(null, KvkProblem.NotConfigured);
        }

        name = name.Trim();
        city = string.IsNullOrWhiteSpace(city) ? null : city.Trim();
        // Checked after trimming. A one-letter name, a name over 200 characters or a city over 100
        // is refused before any call is counted. A blank city is dropped, not sent.
        if (name.Length is < 2 or > 200 || city?.Length > 100)
        {
            return new(null, KvkProblem.BadRequest);
        }

        // The key is lowercased, so "Bakker" and "bakker " share one cached answer. The '|'
        // separates name and city, and a missing city leaves the part after it empty.
        var cacheKey = $"kvk:{settings.Environment}:{ZoekenApi}:{name.ToLowerInvariant()}|{city?.ToLowerInvariant()}";
        if (cache.TryGetValue<List<KvkSearchResult>>(cacheKey, out var cached) && cached is not null)
        {
            return new(cached, KvkProblem.None);
        }

        var url = "v2/zoeken?naam=" + Uri.EscapeDataString(name) + "&resultatenPerPagina=20"
            + (city is null ? "" : "&plaats=" + Uri.EscapeDataString(city));
        var result = await GetJsonAsync(settings, ZoekenApi, url, ct);
        var doc = result.Element;
        // A 404 from the search means "no matches", not an error. The empty list is returned
        // without caching, so the next identical search asks KVK again.
        if (result.Problem == KvkProblem.NotFound)
        {
            return new(new List<KvkSearchResult>(), KvkProblem.None);
        }

        if (doc is null)
        {
            return new(null, result.Problem, result.Detail);
        }

        var items = ReadSearch(doc.Value);
        cache.Set(cacheKey, items, CacheFor);
        return new(items, KvkProblem.None);
    }

    /// <summary>
    /// Matches with an address: a postcode and a house number. The KVK search (v2) takes both, so the portal
    /// never has to turn a postcode into a street name; an optional house letter narrows it down further.
    /// </summary>
    public async Task<KvkResult<List<KvkSearchResult>>> SearchAddressAsync(string postcode, int houseNumber, string? houseLetter, CancellationToken ct = default)
    {
        var settings = await settingsStore.GetAsync(ct);
        if (!settings.IsConfigured)
        {
            return new(null, KvkProblem.NotConfigured);
        }

        // Spaces and punctuation are stripped and the letters uppercased, so "1234 ab" and
        // "1234-AB" both become "1234AB". That form is what goes into the URL and the cache key.
        var code = new string((postcode ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        var letter = string.IsNullOrWhiteSpace(houseLetter) ? null : houseLetter.Trim();
        // The house letter must be exactly one ASCII letter; the house number must lie between 1
        // and 99999.
        if (DutchNumbers.NormalizePostcode(code, "NL") is null
            || houseNumber is < 1 or > 99_999
            || letter is { Length: > 1 }
            || letter is not null && !char.IsAsciiLetter(letter[0]))
        {
            return new(null, KvkProblem.BadRequest);
        }

        var cacheKey = $"kvk:{settings.Environment}:{ZoekenApi}:address:{code}|{houseNumber}|{letter?.ToLowerInvariant()}";
        if (cache.TryGetValue<List<KvkSearchResult>>(cacheKey, out var cached) && cached is not null)
        {
            return new(cached, KvkProblem.None);
        }

        // The postcode is put in unescaped. After normalising it holds only letters and digits.
        var url = $"v2/zoeken?postcode={code}&huisnummer={houseNumber.ToString(CultureInfo.InvariantCulture)}&resultatenPerPagina=100"
            + (letter is null ? "" : "&huisletter=" + Uri.EscapeDataString(letter));
        var result = await GetJsonAsync(settings, ZoekenApi, url, ct);
        var doc = result.Element;
        if (result.Problem == KvkProblem.NotFound)
        {
            return new(new List<KvkSearchResult>(), KvkProblem.None);
        }

        if (doc is null)
        {
            return new(null, result.Problem, result.Detail);
        }

        // An address search prefers the legal-entity line of a match over the main branch, unlike
        // a name search.
        var items = ReadSearch(doc.Value, keepTypes: true);
        cache.Set(cacheKey, items, CacheFor);
        return new(items, KvkProblem.None);
    }

    /// <summary>
    /// Asks KVK whether the given settings work, with one search for a known number: no company of the portal is
    /// touched and no stored key is replaced. An answer that the number is not found still counts as working.
    /// </summary>
    public async Task<(KvkProblem Problem, string? Detail)> TestConnectionAsync(KvkSettings settings, CancellationToken ct = default)
    {
        if (!settings.IsConfigured)
        {
            return (KvkProblem.NotConfigured, null);
        }

        var result = await GetJsonAsync(settings, ZoekenApi, $"v2/zoeken?kvkNummer={TestKvkNumber}&resultatenPerPagina=1", ct);
        // A 404 for the test number still proves the key and environment were accepted, so it
        // counts as a working connection.
        return result.Problem == KvkProblem.NotFound ? (KvkProblem.None, null) : (result.Problem, result.Detail);
    }

    /// <summary>
    /// The questions the portal asked per month and per API, newest month first. The portal counts what it
    /// spends itself.
    /// </summary>
    public async Task<List<KvkQueryCount>> UsageAsync(int months, CancellationToken ct = default)
    {
        var now = clock.GetUtcNow();
        // With months = 3 and a call in May, from is the key of March, so three months are
        // returned including the current one. The "yyyy-MM" keys sort as text in date order, which
        // the string comparison relies on.
        var from = MonthKey(now.AddMonths(-(months - 1)));
        var rows = await db.KvkQueryCounts.AsNoTracking().Where(c => string.Compare(c.Month, from) >= 0).ToListAsync(ct);
        return rows.OrderByDescending(r => r.Month).ThenBy(r => r.Environment).ThenBy(r => r.Api).ToList();
    }

    /// <summary>
    /// Always UTC and invariant culture, so the key does not move with the server's time zone or
    /// language.
    /// </summary>
    public static string MonthKey(DateTimeOffset when) => when.UtcDateTime.ToString("yyyy-MM", CultureInfo.InvariantCulture);

    private async Task<(JsonElement? Element, KvkProblem Problem, string? Detail)> GetJsonAsync(KvkSettings settings, string api, string relative, CancellationToken ct)
    {
        var result = await RequestJsonAsync(settings, api, relative, ct);
        if (activity is not null)
        {
            // Only a working key (None or NotFound), a refused key or subscription, and an
            // unreachable register are reported. RateLimited, BadRequest and NotConfigured leave
            // the integration status as it is.
            await (result.Problem switch
            {
                KvkProblem.None or KvkProblem.NotFound => activity.SucceededAsync(HttpClientName, ct),
                KvkProblem.InvalidKey or KvkProblem.NoAccess => activity.FailedAsync(HttpClientName, keyRefused: true, ct),
                KvkProblem.Unavailable => activity.FailedAsync(HttpClientName, keyRefused: false, ct),
                _ => Task.CompletedTask,
            });
        }

        return result;
    }

    private async Task<(JsonElement? Element, KvkProblem Problem, string? Detail)> RequestJsonAsync(KvkSettings settings, string api, string relative, CancellationToken ct)
    {
        // A wait that KVK asked for is shared through the throttle, so every later question gets
        // RateLimited at once until it has passed. No request is sent and nothing is counted or
        // logged.
        if (clock.GetUtcNow() < throttle.WaitUntil)
        {
            return (null, KvkProblem.RateLimited, null);
        }

        // The gate caps how many questions are out at KVK at the same time. After 20 seconds in
        // the queue the caller gets RateLimited instead of waiting longer. A caller cancelling
        // here throws before the try, so there is no Release without a matching wait.
        if (!await throttle.Gate.WaitAsync(TimeSpan.FromSeconds(20), ct))
        {
            return (null, KvkProblem.RateLimited, null);
        }

        try
        {
            var http = httpFactory.CreateClient(HttpClientName);
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(BaseFor(settings.Environment)), relative));
            request.Headers.Add("apikey", settings.ApiKey);
            request.Headers.Accept.ParseAdd("application/json");

            using var response = await http.SendAsync(request, ct);
            // Counting comes before the body is read and before the status is checked. Every
            // answer KVK sends counts, error answers too. A send that throws is never counted.
            await CountAsync(api, settings.Environment, ct);

            var body = await response.Content.ReadAsStringAsync(ct);
            JsonElement? document = null;
            // Only a body that looks like a JSON object is parsed. An HTML error page or an empty
            // body leaves document null, and the status code alone decides the problem.
            if (body.Length > 0 && body.TrimStart().StartsWith('{'))
            {
                using var parsed = JsonDocument.Parse(body);
                // The parsed document is disposed at the end of this block, so the root is cloned
                // to outlive it.
                document = parsed.RootElement.Clone();
            }

            // A success status without a JSON body falls through to the status switch. A 2xx there
            // maps to Unavailable.
            if (response.IsSuccessStatusCode && document.HasValue)
            {
                return (document, KvkProblem.None, null);
            }

            // `fout` carries the KVK error code and its text, and that alone goes to the log.
            var detail = document is null ? null : ReadError(document.Value);
            logger.LogInformation("KVK {Api} answered {Status} {Detail}", api, (int)response.StatusCode, detail);

            var problem = response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => KvkProblem.InvalidKey,
                HttpStatusCode.Forbidden => KvkProblem.NoAccess,
                HttpStatusCode.NotFound => KvkProblem.NotFound,
                HttpStatusCode.BadRequest => KvkProblem.BadRequest,
                HttpStatusCode.TooManyRequests => KvkProblem.RateLimited,
                _ => KvkProblem.Unavailable,
            };
            // Only a 429 sets the shared wait; other failures let the next question through.
            if (problem == KvkProblem.RateLimited)
            {
                // Wait as long as KVK asks, a minute when it does not say, and never longer than ten minutes.
                var delay = response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(60);
                // Retry-After may be given as seconds or as a date; only the seconds form fills
                // Delta, so a date falls back to 60 seconds. For example, 900 seconds is cut to
                // ten minutes and 30 seconds is kept.
                throttle.WaitUntil = clock.GetUtcNow() + (delay > TimeSpan.FromMinutes(10) ? TimeSpan.FromMinutes(10) : delay);
            }

            return (null, problem, detail);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException && !ct.IsCancellationRequested)
        {
            logger.LogInformation("KVK {Api} could not be reached: {Error}", api, ex.GetType().Name);
            return (null, KvkProblem.Unavailable, null);
        }
        finally
        {
            // Runs only once the gate was entered, because the wait happens before the try.
            throttle.Gate.Release();
        }
    }

    /// <summary>Counts a query that left the portal, per month, API and environment.</summary>
    private async Task CountAsync(string api, KvkEnvironment environment, CancellationToken ct)
    {
        var month = MonthKey(clock.GetUtcNow());
        var environmentName = environment == KvkEnvironment.Production ? "production" : "test";
        try
        {
            // The upsert needs a unique key on (Month, Api, Environment) in the table. Two callers
            // counting at once then end up in one row, not two. It uses the SQLite ON CONFLICT
            // syntax.
            await db.Database.ExecuteSqlInterpolatedAsync($"INSERT INTO KvkQueryCounts (Month, Api, Environment, Count) VALUES ({month}, {api}, {environmentName}, 1) ON CONFLICT(Month, Api, Environment) DO UPDATE SET Count = Count + 1", ct);
        }
        catch (Microsoft.Data.Sqlite.SqliteException ex)
        {
            // A summary number, not business data: a count that did not save must not cost the answer.
            logger.LogWarning("Could not count a KVK query: {Error}", ex.Message);
        }
    }

    /// <summary>The KVK error code and its text, when the error answer carries any.</summary>
    public static string? ReadError(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("fout", out var fout) || fout.ValueKind != JsonValueKind.Array || fout.GetArrayLength() == 0)
        {
            return null;
        }

        var first = fout[0];
        var detail = string.Join(" ", new[] { Text(first, "code"), Text(first, "omschrijving") }.Where(t => t is not null));
        // The detail goes to the log and to the user, so it is capped at 300 characters. The code
        // and the text are joined with a space, and either may be missing.
        return detail.Length == 0 ? null : detail[..Math.Min(detail.Length, 300)];
    }

    /// <summary>Reads the Basisprofiel answer into plain company data; everything optional stays optional.</summary>
    public static KvkCompany? ReadBasisprofiel(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object || DutchNumbers.NormalizeKvk(Text(root, "kvkNummer")) is not { } number)
        {
            return null;
        }

        var embedded = root.TryGetProperty("_embedded", out var e) && e.ValueKind == JsonValueKind.Object ? (JsonElement?)e : null;
        var main = embedded?.TryGetProperty("hoofdvestiging", out var h) == true && h.ValueKind == JsonValueKind.Object ? (JsonElement?)h : null;
        var owner = embedded?.TryGetProperty("eigenaar", out var owns) == true && owns.ValueKind == JsonValueKind.Object ? (JsonElement?)owns : null;

        var tradeNames = new List<string>();
        if (root.TryGetProperty("handelsnamen", out var names) && names.ValueKind == JsonValueKind.Array)
        {
            // Names are sorted by "volgorde", and a name without one goes last. Distinct keeps the
            // first occurrence, so a repeated name stays at its best position.
            tradeNames = names.EnumerateArray()
                .Select(n => (Name: Text(n, "naam"), Order: n.TryGetProperty("volgorde", out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : int.MaxValue))
                .Where(n => n.Name is not null)
                .OrderBy(n => n.Order)
                .Select(n => n.Name!)
                .Distinct()
                .ToList();
        }

        var activities = ReadActivities(root);
        // Some answers carry the SBI activities only on the main branch; the root list wins when
        // it has any.
        if (activities.Count == 0 && main is not null)
        {
            activities = ReadActivities(main.Value);
        }

        var foundation = root.TryGetProperty("materieleRegistratie", out var f) && f.ValueKind == JsonValueKind.Object ? (JsonElement?)f : null;
        var legalFormText = owner is null ? null : Text(owner.Value, "rechtsvorm");
        var extendedLegalFormText = owner is null ? null : Text(owner.Value, "uitgebreideRechtsvorm");

        var websites = new List<string>();
        // Websites of the main branch come first, then the owner's. Duplicates that differ only in
        // letter case are dropped later, keeping the first.
        foreach (var element in new[] { main, owner })
        {
            if (element is { } found && found.TryGetProperty("websites", out var sites) && sites.ValueKind == JsonValueKind.Array)
            {
                websites.AddRange(sites.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!.Trim()).Where(x => x.Length > 0));
            }
        }

        return new KvkCompany
        {
            KvkNumber = number,
            Name = Text(root, "naam"),
            StatutoryName = Text(root, "statutaireNaam"),
            TradeNames = tradeNames,
            LegalFormText = legalFormText,
            ExtendedLegalFormText = extendedLegalFormText,
            LegalForm = KvkLegalForms.Map(legalFormText, extendedLegalFormText),
            Address = (main is null ? null : ReadAddress(main.Value)) ?? (owner is null ? null : ReadAddress(owner.Value)),
            MainVestigingsnummer = main is null ? null : DutchNumbers.NormalizeVestigingsnummer(Text(main.Value, "vestigingsnummer")),
            MainTradeName = main is null ? null : Text(main.Value, "eersteHandelsnaam"),
            EmployeeCount = root.TryGetProperty("totaalWerkzamePersonen", out var w) && w.ValueKind == JsonValueKind.Number ? w.GetInt32() : null,
            StartDate = foundation is null ? null : ParseDate(Text(foundation.Value, "datumAanvang")),
            RegistrationDate = ParseDate(Text(root, "formeleRegistratiedatum")),
            EndDate = (foundation is null ? null : ParseDate(Text(foundation.Value, "datumEinde"))) ?? (owner is null ? null : ParseDate(Text(owner.Value, "datumUitschrijving"))),
            Activities = activities,
            Websites = websites.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
        };
    }

    /// <summary>The branches of a company, from the KVK Vestigingen answer. The main branch, if it is in the answer, comes first.</summary>
    public static KvkBranchList ReadVestigingen(JsonElement root, string kvkNumber)
    {
        var branches = new List<KvkBranch>();
        if (root.TryGetProperty("vestigingen", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in items.EnumerateArray())
            {
                var number = DutchNumbers.NormalizeVestigingsnummer(Text(item, "vestigingsnummer"));
                // A branch number repeated in the answer is kept once, with its first occurrence.
                if (number is not null && !branches.Any(b => b.Vestigingsnummer == number))
                {
                    branches.Add(new(number, Text(item, "eersteHandelsnaam"), Yes(item, "indHoofdvestiging"), Yes(item, "indCommercieleVestiging"), Text(item, "volledigAdres"), Yes(item, "indAdresAfgeschermd")));
                }
            }
        }

        // KVK's own total can be larger than the list it returned, so it is read separately. It
        // falls back to the number of branches read.
        var total = root.TryGetProperty("totaalAantalVestigingen", out var t) && t.ValueKind == JsonValueKind.Number ? t.GetInt32() : branches.Count;
        // OrderByDescending is stable, so the main branch moves to the front and the rest keep
        // KVK's order.
        return new(DutchNumbers.NormalizeKvk(Text(root, "kvkNummer")) ?? kvkNumber, total, branches.OrderByDescending(b => b.IsMain).ToList());
    }

    /// <summary>One branch, from the KVK Vestigingsprofiel answer. The "datumEinde" is set when the branch is cancelled in the register.</summary>
    public static KvkBranchProfile? ReadVestigingsprofiel(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object || DutchNumbers.NormalizeVestigingsnummer(Text(root, "vestigingsnummer")) is not { } number)
        {
            return null;
        }

        var websites = root.TryGetProperty("websites", out var sites) && sites.ValueKind == JsonValueKind.Array
            ? sites.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            : [];
        var foundation = root.TryGetProperty("materieleRegistratie", out var f) && f.ValueKind == JsonValueKind.Object ? (JsonElement?)f : null;
        return new KvkBranchProfile
        {
            Vestigingsnummer = number,
            KvkNumber = DutchNumbers.NormalizeKvk(Text(root, "kvkNummer")) ?? "",
            Name = Text(root, "eersteHandelsnaam") ?? Text(root, "statutaireNaam"),
            IsMain = Yes(root, "indHoofdvestiging"),
            Address = ReadAddress(root),
            Websites = websites,
            EndDate = foundation is null ? null : ParseDate(Text(foundation.Value, "datumEinde")),
        };
    }

    /// <summary>
    /// KVK flags are the texts "Ja" or "Nee"; anything else, or a missing flag, reads as false.
    /// </summary>
    private static bool Yes(JsonElement element, string name) => string.Equals(Text(element, name), "Ja", StringComparison.OrdinalIgnoreCase);

    /// <summary>Reads the "sbiActiviteiten" array; the "indHoofdactiviteit" flag marks the main one, the activities are kept in order.</summary>
    private static List<SbiEntry> ReadActivities(JsonElement element)
    {
        if (!element.TryGetProperty("sbiActiviteiten", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var activities = new List<SbiEntry>();
        string? main = null;
        foreach (var item in items.EnumerateArray())
        {
            var code = SbiCodes.Normalize(Text(item, "sbiCode"));
            // The first occurrence of an SBI code wins; later duplicates are skipped together with
            // their main flag.
            if (code is null || activities.Any(a => a.Code == code))
            {
                continue;
            }

            var description = Text(item, "sbiOmschrijving");
            activities.Add(new SbiEntry(code, description is null || description.Length <= 300 ? description : description[..300], false));
            // Only the first activity flagged as main is taken.
            if (main is null && string.Equals(Text(item, "indHoofdactiviteit"), "Ja", StringComparison.OrdinalIgnoreCase))
            {
                main = code;
            }
        }

        return SbiCodes.WithMain(activities, main);
    }

    /// <summary>The visiting address of a branch (or, as a fallback, the office address): from an answer of the Basisprofiel API, a Vestigingsprofiel or one hit of the Zoeken API.</summary>
    private static KvkAddress? ReadAddress(JsonElement element)
    {
        if (!element.TryGetProperty("adressen", out var addresses) || addresses.ValueKind != JsonValueKind.Array || addresses.GetArrayLength() == 0)
        {
            return null;
        }

        var list = addresses.EnumerateArray().Where(a => a.ValueKind == JsonValueKind.Object).ToList();
        // The visiting address is preferred, then any address that is not a postal address, then
        // whatever comes first.
        var address = list.FirstOrDefault(a => string.Equals(Text(a, "type"), "bezoekadres", StringComparison.OrdinalIgnoreCase));
        if (address.ValueKind != JsonValueKind.Object)
        {
            address = list.FirstOrDefault(a => !string.Equals(Text(a, "type"), "postadres", StringComparison.OrdinalIgnoreCase));
        }

        if (address.ValueKind != JsonValueKind.Object)
        {
            address = list.FirstOrDefault();
        }

        if (address.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // "huisnummer" may come as a number or as a string; both are kept as text.
        var houseNumber = address.TryGetProperty("huisnummer", out var h) ? h.ValueKind == JsonValueKind.Number ? h.GetInt32().ToString(CultureInfo.InvariantCulture) : h.ValueKind == JsonValueKind.String ? h.GetString() : null : null;
        if (houseNumber is not null)
        {
            // A house number 12, letter "a" and addition "bis" read as "12a-bis".
            houseNumber += Text(address, "huisletter");
            if (Text(address, "huisnummerToevoeging") is { } extra)
            {
                houseNumber += "-" + extra;
            }
        }

        var street = Text(address, "straatnaam");
        var poBox = string.Equals(Text(address, "type"), "postadres", StringComparison.OrdinalIgnoreCase);
        // An address without a street but with a PO box number is shown as "Postbus" with that
        // number, and marked as a PO box.
        if (street is null && address.TryGetProperty("postbusnummer", out var b) && b.ValueKind == JsonValueKind.Number)
        {
            street = "Postbus";
            houseNumber = b.GetInt32().ToString(CultureInfo.InvariantCulture);
            poBox = true;
        }

        // KVK reports the country in its own words and in Dutch: fold it onto the portal code, and keep an unknown country as NL
        // instead of typing "Nederland" into the country code field.
        var countryText = Text(address, "land");
        var country = countryText is null ? "NL" : ImportFields.ParseCountry(countryText, Companies.Countries.All) ?? "NL";
        var postcode = Text(address, "postcode");
        // A postcode that does not normalise for its country is kept as KVK sent it.
        return new KvkAddress(street, houseNumber, DutchNumbers.NormalizePostcode(postcode, country) ?? postcode, Text(address, "plaats"), country, Text(address, "volledigAdres"), poBox);
    }

    /// <summary>Parses an answer of the v2 search API: the hits, deduplicated per KVK number. The main branch is the preferred line of a match, so the main branch comes first by default.</summary>
    public static List<KvkSearchResult> ReadSearch(JsonElement root, bool keepTypes = false)
    {
        if (!root.TryGetProperty("resultaten", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var rows = new List<(KvkSearchResult Result, int Rank)>();
        foreach (var item in items.EnumerateArray())
        {
            if (DutchNumbers.NormalizeKvk(Text(item, "kvkNummer")) is not { } number)
            {
                continue;
            }

            string? address = null, city = null, postcode = null, houseNumber = null;
            if (item.TryGetProperty("adres", out var adres) && adres.ValueKind == JsonValueKind.Object)
            {
                if (adres.TryGetProperty("binnenlandsAdres", out var addr) && addr.ValueKind == JsonValueKind.Object)
                {
                    // Here the house number takes the letter but no addition.
                    houseNumber = addr.TryGetProperty("huisnummer", out var n) && n.ValueKind == JsonValueKind.Number
                        ? n.GetInt32().ToString(CultureInfo.InvariantCulture) + Text(addr, "huisletter")
                        : null;
                    address = string.Join(" ", new[] { Text(addr, "straatnaam"), houseNumber }.Where(x => !string.IsNullOrEmpty(x)));
                    city = Text(addr, "plaats");
                    postcode = Text(addr, "postcode")?.Replace(" ", "", StringComparison.Ordinal).ToUpperInvariant();
                }
                else if (adres.TryGetProperty("buitenlandsAdres", out var foreign) && foreign.ValueKind == JsonValueKind.Object)
                {
                    address = Text(foreign, "straatHuisnummer");
                    city = string.Join(", ", new[] { Text(foreign, "postcodeWoonplaats"), Text(foreign, "land") }.Where(x => x is not null));
                }
            }

            var type = Text(item, "type");
            // Rank 0 is the preferred line of a match, and unknown types always rank last.
            var rank = keepTypes
                ? type switch { "rechtspersoon" => 0, "hoofdvestiging" => 1, _ => 2 }
                : type switch { "hoofdvestiging" => 0, "rechtspersoon" => 1, _ => 2 };
            rows.Add((new KvkSearchResult(number, Text(item, "naam") ?? number, type, string.IsNullOrEmpty(address) ? null : address, string.IsNullOrEmpty(city) ? null : city, Text(item, "vestigingsnummer"), postcode, houseNumber, !string.Equals(Text(item, "actief"), "Nee", StringComparison.OrdinalIgnoreCase)), rank));
        }

        // GroupBy keeps the order in which the KVK numbers first appear, so KVK's ranking of the
        // matches is kept. Within one number the line with the best rank wins.
        return rows.GroupBy(h => h.Result.KvkNumber).Select(g => g.OrderBy(h => h.Rank).First().Result).ToList();
    }

    /// <summary>A KVK date (yyyyMMdd, yyyy-MM-dd or dd-MM-yyyy), or null when it is missing or cannot be read.</summary>
    public static DateOnly? ParseDate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Exact formats only, for example "20240131", "2024-01-31" or "31-01-2024". A date that
        // does not exist, such as "20240231", gives null.
        return DateOnly.TryParseExact(text.Trim(), ["yyyyMMdd", "yyyy-MM-dd", "dd-MM-yyyy"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : null;
    }

    /// <summary>The text value of a JSON property, or null when it is missing or empty.</summary>
    private static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String && p.GetString()?.Trim() is { Length: > 0 } text
            ? text
            : null;

    /// <summary>
    /// Applies to every cached answer: profiles, branch lists and searches.
    /// </summary>
    private static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(10);
}
