using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using CustomerPortal.Data;
using CustomerPortal.Services.LawWatch;

namespace CustomerPortal.Services.Tax;

/// <summary>A law, as it stood on the year's first day.</summary>
public sealed record TaxLawReference(
    string LawId,
    string Title,
    DateOnly ValidFrom,
    DateOnly? ValidTo,
    string Url,
    string? XmlUrl);

/// <summary>
/// The law versions that were in force for one tax year, captured so the
/// reference survives the law being amended the year after.
/// </summary>
public sealed record TaxYearReferenceSet(
    int Year,
    DateTimeOffset FetchedAt,
    IReadOnlyList<TaxLawReference> Laws,
    string? Error);

/// <summary>
/// Every law we track, as it stood on the first day of a year.
///
/// Bound at import, not "whatever the law says today", and for the same reason the
/// years are: a figure filed against Box 3 must still point at the Box 3 text of
/// that year once 2026 puts a third bracket back in. It lives in AppSettings, the
/// key-value store the law watch already writes, so it is one table and one dump.
/// </summary>
public class TaxYearReferences
{
    /// <summary>TaxRules:LawVersions:{year}.</summary>
    public const string KeyPrefix = "TaxRules:LawVersions:";

    /// <summary>A year is a handful of SRU calls per law. Five a night fills 2018
    /// onward by July and leaves the sweep's timetable alone; a year a night is too
    /// slow for years we already hold data for, and a burst risks the rate limit.</summary>
    public const int YearsPerRun = 5;

    /// <summary>
    /// The stored JSON is read back with these same options, so a change here must stay readable
    /// for sets already saved.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    private readonly AppDbContext _db;
    private readonly LawWatchSettingsStore _store;
    private readonly LawWatchHttp _http;
    private readonly TimeProvider _clock;
    private readonly ILogger<TaxYearReferences> _logger;

    public TaxYearReferences(
        AppDbContext db, LawWatchSettingsStore store, LawWatchHttp http,
        TimeProvider clock, ILogger<TaxYearReferences> logger)
    {
        _db = db;
        _store = store;
        _http = http;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// For example, 2024 gives "TaxRules:LawVersions:2024". The invariant culture keeps digit
    /// grouping and local numerals out of the key.
    /// </summary>
    public static string Key(int year) => KeyPrefix + year.ToString(CultureInfo.InvariantCulture);

    /// <summary>The page where the operator reads a law as it then stood.</summary>
    public static string PageOn(string bwbId, int year)
        => BwbSru.PageUrl(bwbId, new DateOnly(year, 1, 1));

    /// <summary>
    /// The SRU query for a law's versions. filtered=false returns all of them,
    /// which is what the test surface shows; the scheduled path filters, because
    /// pulling twenty-four versions of the Wet IB to keep one is wasteful and some
    /// of those responses are several megabytes.
    /// </summary>
    public static string VersionsUrl(string bwbId, DateOnly on, bool filtered, string connection = "x-connection")
    {
        // The day-filtered query returns at most ten records and the unfiltered one at most 1000;
        // PickVersion selects from either.
        string cql = filtered
            ? $"dcterms.identifier=={bwbId} and overheidbwb.geldigheidsdatum=={on:yyyy-MM-dd}"
            : $"dcterms.identifier=={bwbId}";
        return $"{BwbSru.BaseUrl}?operation=searchRetrieve&version=2.0&{connection}=BWB"
             + $"&maximumRecords={(filtered ? 10 : 1000)}&query={Uri.EscapeDataString(cql)}";
    }

    /// <summary>
    /// The version of a law that was valid on a date, out of an SRU response.
    ///
    /// On identifier and dates, not on <c>overheidbwb.geldigheidsdatum</c>: the
    /// versions of a law that has not changed since share one date, so matching the
    /// day-level field returns all of them and field="first" hands back the first
    /// in the response, which is not the one in force. The dates are exact where the
    /// day-filter is not.
    ///
    /// In memory rather than CQL: every parameter reported unsupported against the
    /// overheid.nl endpoint, the law watch's scraper is not a parameter, and
    /// twenty-four versions parse in well under a second.
    /// </summary>
    public static TaxLawReference? PickVersion(string xml, string bwbId, DateOnly on)
    {
        var doc = BwbSru.LoadXml(xml);
        var items = BwbSru.Parse(xml);
        TaxLawReference? best = null;

        foreach (var record in doc.Descendants().Where(e => e.Name.LocalName == "record"))
        {
            // Records for other laws in the same response are skipped by comparing normalised
            // identifiers.
            if (BwbIds.Normalize(Field("identifier")) != bwbId) continue;

            var from = Date(Field("geldigheidsperiode_startdatum"));
            // A record with no parsable start date is never chosen. One that starts after the day,
            // or ended before it, was not in force then; an end date equal to the day still
            // counts.
            if (from is null || from > on) continue;
            var to = Date(Field("geldigheidsperiode_einddatum"));
            if (to is not null && to < on) continue;

            // Among versions in force on the day, the latest start wins, so response order does
            // not matter; on a tied start the first record is kept.
            if (best is not null && from.Value <= best.ValidFrom) continue;

            string? toestand = Field("locatie_toestand");
            string title = Field("title") ?? items.FirstOrDefault(i => i.LawId == bwbId)?.LawTitle ?? bwbId;

            // to=9999-12-31 is in force; the operator reads "9999-12-31", which
            // means something else, so it is carried as absent.
            best = new TaxLawReference(
                bwbId,
                title,
                from.Value,
                to is { Year: < 9999 } ? to : null,
                BwbSru.PageUrl(bwbId, from),
                toestand is not null && Uri.TryCreate(toestand, UriKind.Absolute, out var u)
                    && u.Scheme == Uri.UriSchemeHttps ? u.AbsoluteUri : null);
            // The local function below is declared after this continue and never runs inline; it
            // reads the current record.
            continue;

            string? Field(string name)
            {
                var value = record
                    .Descendants().FirstOrDefault(e => e.Name.LocalName == name)?
                    .Value.Trim();
                // Whitespace-only and empty fields come back as null, so the title fallbacks below
                // apply to them too.
                return string.IsNullOrEmpty(value) ? null : value;
            }
        }

        return best;
    }

    /// <summary>The references for a year, or null if none were captured.</summary>
    public async Task<TaxYearReferenceSet?> GetAsync(int year, CancellationToken ct = default)
    {
        string? raw = await _store.GetValueAsync(Key(year), ct);
        // An empty value is treated like an absent one, and so is unreadable JSON below. Either
        // way the year counts as not captured and is fetched again.
        if (raw is null or "") return null;
        try
        {
            return JsonSerializer.Deserialize<TaxYearReferenceSet>(raw, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Fetches the years that have tax data and no references, newest first.
    ///
    /// Capped at <see cref="YearsPerRun"/>: 2018 onward is twelve years times nine
    /// laws, over five polite calls, which is the whole reason this is scheduled.
    /// </summary>
    public async Task<IReadOnlyList<int>> FetchMissingAsync(LawWatchSettings settings, CancellationToken ct)
    {
        if (!settings.Enabled || !settings.WettenEnabled || settings.Laws.Count == 0)
            return Array.Empty<int>();

        // One clock read serves the whole run, so every year's one-day retry check uses the same
        // moment.
        var now = _clock.GetUtcNow();
        var done = new List<int>();

        foreach (var missing in await TaxYearCoverage.MissingYearsAsync(_db, now.Year, ct))
        {
            // The limit counts years actually fetched; years skipped below do not use up the five.
            if (done.Count >= YearsPerRun) break;

            // A year that was captured is left alone. A year that was attempted and
            // failed will not come good unprompted, and hammering a failing service
            // nightly is a good way to be banned from it. It is retried after a day,
            // or by hand.
            var existing = await GetAsync(missing.Year, ct);
            // A set with no error is never refetched. A set with an error is retried once it is at
            // least a day old; until then the year is skipped.
            if (existing is not null && (existing.Error is null || now - existing.FetchedAt < TimeSpan.FromDays(1)))
                continue;

            // FetchYearAsync catches only LawWatchFetchException; any other exception ends the
            // run, and years already stored stay stored.
            await FetchYearAsync(missing.Year, settings.Laws, ct);
            done.Add(missing.Year);
        }

        return done;
    }

    /// <summary>Fetches and stores the references for one year, whatever it contains.</summary>
    public async Task<TaxYearReferenceSet> FetchYearAsync(
        int year, IReadOnlyList<TrackedLaw> laws, CancellationToken ct)
    {
        var on = new DateOnly(year, 1, 1);
        var found = new List<TaxLawReference>();
        var errors = new List<string>();

        // Laws with an invalid identifier are dropped silently and do not appear in the errors.
        foreach (var law in laws.Where(l => BwbIds.IsValid(l.Id)))
        {
            try
            {
                TaxLawReference? version;
                try
                {
                    version = await VersionAsync(law.Id, on, filtered: true, ct);
                }
                catch (LawWatchFetchException ex) when (!BwbSru.IsUnsupportedParameter(ex.Message))
                {
                    // An upstream hiccup rather than a reply - one page, a number,
                    // a timeout. Twenty-four versions of the Wet IB are several
                    // megabytes, and some of those fetches are slow; one timeout
                    // must not drop a law the other years have kept. The unfiltered
                    // query returns every version and PickVersion selects client-side.
                    version = await VersionAsync(law.Id, on, filtered: false, ct);
                }

                // The configured title overrides the one taken from the response whenever one is
                // set.
                if (version is null) errors.Add($"{law.Id}: no version valid on {on:yyyy-MM-dd}");
                else found.Add(version with { Title = law.Title ?? version.Title });
            }
            catch (LawWatchFetchException ex)
            {
                // This also catches a failure of the unfiltered retry, so one law failing never
                // stops the others.
                errors.Add($"{law.Id}: {ex.Message}");
            }
        }

        if (errors.Count > 0)
            _logger.LogWarning("Tax year {Year}: law versions not fetched: {Errors}", year, string.Join("; ", errors));

        // A set is stored even when every law failed; the Error text is what makes the nightly run
        // retry it. The error text is cut to 1000 characters.
        var set = new TaxYearReferenceSet(year, _clock.GetUtcNow(), found, errors.Count == 0 ? null : Cut(string.Join("; ", errors)));
        await _store.SetValueAsync(Key(year), JsonSerializer.Serialize(set, Json), ct);
        return set;
    }

    /// <summary>One law's version valid on a day.
    ///
    /// It is asked with x-connection first, and with xconnection only when the
    /// reply is the unsupported-parameter diagnostic; anything else is taken as
    /// the answer.
    /// </summary>
    private async Task<TaxLawReference?> VersionAsync(string bwbId, DateOnly on, bool filtered, CancellationToken ct)
    {
        FetchResult result;
        try
        {
            // conditional is false here so the call returns the response body for PickVersion.
            result = await _http.GetAsync(VersionsUrl(bwbId, on, filtered, "x-connection"), conditional: false, ct);
        }
        catch (LawWatchFetchException ex) when (BwbSru.IsUnsupportedParameter(ex.Message))
        {
            // This retry runs only on the unsupported-parameter diagnostic; any other failure
            // propagates to the caller.
            result = await _http.GetAsync(VersionsUrl(bwbId, on, filtered, "xconnection"), conditional: false, ct);
        }
        // A missing body reads as "no version", not as an error.
        return result.Body is null ? null : PickVersion(result.Body, bwbId, on);
    }

    /// <summary>
    /// Only the first ten characters are parsed, so "2024-01-01T00:00:00" yields 2024-01-01;
    /// anything shorter or not in yyyy-MM-dd form gives null.
    /// </summary>
    private static DateOnly? Date(string? value)
        => value is { Length: >= 10 }
           && DateOnly.TryParseExact(value[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d)
                ? d
                : null;

    private static string Cut(string s, int max = 1000) => s.Length <= max ? s : s[..max];
}
