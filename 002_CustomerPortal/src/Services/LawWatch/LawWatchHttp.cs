using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CustomerPortal.Services.LawWatch;

/// <summary>
/// The answer to one request against a source.
/// </summary>
/// <param name="NotModified">The source answered 304; there is no body.</param>
/// <param name="Body">The body, or <c>null</c>.</param>
public sealed record FetchResult(bool NotModified, string? Body);

/// <summary>
/// The source could not be reached or did not answer.
///
/// The details are kept technical: they end up in the administration's run
/// history, not at an employee.
/// </summary>
public sealed class LawWatchFetchException : Exception
{
    public LawWatchFetchException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}

/// <summary>
/// Fetches the source documents.
///
/// A named client, because a named client is the project's convention and
/// because the tests replace the channel it sends through. Only addresses that
/// were added as a source are fetched; the url comes from the administration,
/// never from a request.
/// </summary>
public class LawWatchHttp
{
    private IHttpClientFactory _factory;

    private LawWatchSettingsStore _store;

    private LawWatchTuning _tuning;

    private TimeProvider _clock;

    public const string ClientName = "LawWatch";

    /// <summary>
    /// Not a browser string: this one says what the collector is and on whose
    /// behalf.
    /// </summary>
    public const string UserAgent =
        "CustomerPortal-LawWatch/1.0 (law-change tracker of an accountancy " +
        "office client portal)";

    public LawWatchHttp(
        IHttpClientFactory factory,
        LawWatchSettingsStore store,
        LawWatchTuning tuning,
        TimeProvider clock)
    {
        _factory = factory;
        _store = store;
        _tuning = tuning;
        _clock = clock;
    }

    /// <summary>
    /// GETs <paramref name="url"/>, with ETag and Last-Modified sent back from
    /// the last answer, and retries a failure that is transient.
    ///
    /// Only for the feeds: a SRU search has no validator, so sending one with
    /// one would have every poll answered from memory.
    /// </summary>
    public async Task<FetchResult> GetAsync(string url, bool conditional, CancellationToken ct)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new LawWatchFetchException("Only https addresses are fetched.");
        }

        var client = _factory.CreateClient(ClientName);

        var key = LawWatchSettingsStore.ValidatorKey(url);

        Validators? known = null;

        // Validators are read only for a conditional fetch; an empty or missing stored value sends
        // a plain GET.
        if (conditional && await _store.GetValueAsync(key, ct) is { Length: > 0 } validatorsJson)
        {
            try
            {
                known = JsonSerializer.Deserialize<Validators>(validatorsJson);
            }
            catch (JsonException)
            {
                // A stored value that does not read back is treated as if
                // nothing was stored.
            }
        }

        // The loop ends only by a return or a throw: attempt 0 is the first try, and attempt n
        // waits RetryDelays[n] before the next, so with the default two delays the third failure
        // is raised.
        for (int attempt = 0; ; attempt++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);

            request.Headers.UserAgent.ParseAdd(UserAgent);

            request.Headers.Accept.ParseAdd(
                "application/xml, text/xml, application/rss+xml;q=0.9, */*;q=0.5");

            // A stored ETag that no longer parses is left off rather than failing the request.
            if (known?.ETag is { } etag && EntityTagHeaderValue.TryParse(etag, out var tag))
            {
                request.Headers.IfNoneMatch.Add(tag);
            }

            // The stored date was written in "R" form; AssumeUniversal keeps a value without an
            // offset from being read as local time.
            if (known?.LastModified is { } modified
                && DateTimeOffset.TryParse(
                    modified,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal,
                    out var when))
            {
                request.Headers.IfModifiedSince = when;
            }

            TimeSpan? retryAfter;

            string? failure;

            try
            {
                // Headers are read first so a 304 or an error status returns without waiting for a
                // body.
                using var response = await client.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, ct);

                // A 304 is checked before IsSuccessStatusCode, which would count it as a failure
                // since it lies outside 200-299.
                if (response.StatusCode == HttpStatusCode.NotModified)
                {
                    return new FetchResult(true, null);
                }

                if (response.IsSuccessStatusCode)
                {
                    var body = await response.Content.ReadAsStringAsync(ct);

                    // The validators are overwritten on every successful conditional answer; an
                    // answer with neither header stores null, so the next poll is unconditional.
                    if (conditional)
                    {
                        var returnedETag = response.Headers.ETag?.ToString();

                        var returnedModified = response.Content.Headers.LastModified
                            ?.ToString("R", CultureInfo.InvariantCulture);

                        await _store.SetValueAsync(
                            key,
                            returnedETag is null && returnedModified is null
                                ? null
                                : JsonSerializer.Serialize(new Validators(returnedETag, returnedModified)),
                            ct);
                    }

                    return new FetchResult(false, body);
                }

                failure = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}";

                // 408, 429 and anything in the 5xx range are worth a second
                // look; the rest would give the same answer again.

                bool transient =
                    (int)response.StatusCode is 408 or 429 or >= 500;

                if (!transient)
                {
                    throw new LawWatchFetchException(failure);
                }

                // A Retry-After over a minute would hold the worker; a longer
                // one falls back to the usual wait.
                retryAfter = response.Headers.RetryAfter?.Delta is { } wait
                    && wait <= TimeSpan.FromMinutes(1)
                        ? wait
                        : null;
            }
            catch (HttpRequestException ex)
            {
                // A connection failure carries no Retry-After and takes the usual wait.
                failure = ex.Message;
                retryAfter = null;
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                failure = "Timed out.";
                retryAfter = null;
            }

            if (attempt >= _tuning.RetryDelays.Length)
            {
                // failure is set on every path that reaches here, since a success returns and a
                // non-transient status throws.
                throw new LawWatchFetchException(failure!);
            }

            // A Retry-After of up to a minute replaces the configured wait for this attempt only;
            // the attempt count still advances.
            var delay = retryAfter ?? _tuning.RetryDelays[attempt];

            // A zero delay, as a test may set, skips the wait entirely.
            if (delay > TimeSpan.Zero)
            {
                // Waiting through the TimeProvider lets a test advance time instead of sleeping.
                await Task.Delay(delay, _clock, ct);
            }
        }
    }

    private sealed record Validators(string? ETag, string? LastModified);
}
