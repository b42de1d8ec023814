using System.Security.Cryptography;
using System.Text;
using CustomerPortal.Data;
using CustomerPortal.Services.Tax;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CustomerPortal.Services.LawWatch;

/// <summary>
/// Fetches law changes from wetten.overheid.nl and/or News from belastingdienst.nl and deduplicates
/// them by a hash of the source identity.
///
/// Nothing is stored until the end of a fetch, and the per-source status is written together with
/// the items.
/// </summary>
public class LawWatchTracker(
    AppDbContext db,
    LawWatchSettingsStore store,
    LawWatchHttp http,
    AuditLog audit,
    TimeProvider clock,
    ILogger<LawWatchTracker> logger,
    TaxYearReferences taxYears)
{
    public const string WettenSource = "wetten";

    /// <summary>On the first fetch a law's history does not go further back than this.</summary>
    public const int FirstLawLookbackDays = 90;

    /// <summary>On the first fetch the News feed does not go further back than this.</summary>
    public const int FirstNewsLookbackDays = 30;

    /// <summary>
    /// The source name is part of the hashed text, so the same identity string from two sources
    /// yields two different hashes.
    /// </summary>
    public static string HashOf(LawWatchSource source, string identity) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source + "|" + identity))).ToLowerInvariant();

    /// <summary>
    /// Runs a complete fetch for all enabled sources and writes the audit entry.
    /// A source that fails gets an error in its LawWatchSourceStatus, and the other
    /// sources are still fetched (each in its own fetch status).
    /// </summary>
    public async Task<LawWatchFetchSummary> FetchAsync(string trigger, Guid? userId, string? userName, CancellationToken ct)
    {
        var settings = await store.GetAsync(ct);
        var keywords = LawTopics.ParseKeywordRules(settings.KeywordRules);
        var laws = LawTopics.ParseLawRules(settings.LawRules);
        var now = clock.GetUtcNow();

        var statuses = new List<LawWatchSourceStatus>();
        var total = 0;

        // ---- wetten.overheid.nl: one query per law for changes since a week before its last success ----

        if (settings.WettenEnabled && settings.Laws.Count > 0)
        {
            var previous = await store.GetStatusAsync(WettenSource, ct);
            // Going back a week before the last success re-reads a margin of changes; the hash
            // check in StoreAsync keeps the overlap from being stored twice. With no earlier
            // success, the window starts FirstLawLookbackDays (90) days before now.
            var since = DateOnly.FromDateTime(
                (previous?.LastSuccessUtc?.AddDays(-7) ?? now.AddDays(-FirstLawLookbackDays)).UtcDateTime);

            var newTotal = 0;
            var failures = new List<string>();

            foreach (var law in settings.Laws)
            {
                try
                {
                    var fetched = await SruAsync(c => BwbSru.ChangesUrl(law.Id, since, c), ct);

                    var items = fetched.Body is null
                        ? []
                        : BwbSru.Parse(fetched.Body).Where(i => i.LawId == law.Id).ToList();
                    newTotal += await StoreAsync(LawWatchSource.Wetten, WettenSource, items, keywords, laws, now, ct);
                }
                catch (LawWatchFetchException ex)
                {
                    // Each failed law is recorded and the loop goes on, so one unreachable law
                    // does not stop the others from being stored.
                    failures.Add($"{law.Id}: {ex.Message}");
                }
            }

            total += newTotal;
            var ok = failures.Count == 0;
            statuses.Add(new LawWatchSourceStatus(
                WettenSource,
                LastAttemptUtc: now,
                LastSuccessUtc: ok ? now : previous?.LastSuccessUtc,
                Ok: ok,
                NewItems: newTotal,
                Error: ok ? null : Cut(string.Join("; ", failures))));
        }

        // ---- The laws of the tax years that have no rules yet ----

        // A failure here is only logged: it must not mark the wetten.overheid.nl source as broken.

        try
        {
            await taxYears.FetchMissingAsync(settings, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Law-change tracker: the law versions for tax years without rules were not fetched.");
        }

        // ---- belastingdienst.nl: conditional GET, each RSS feed on its own ----

        if (settings.BelastingdienstEnabled)
        {
            foreach (var feed in settings.Feeds)
            {
                var previous = await store.GetStatusAsync(feed, ct);

                try
                {
                    var fetched = await http.GetAsync(feed, conditional: true, ct);

                    var stored = 0;
                    if (!fetched.NotModified && fetched.Body is not null)
                    {
                        var items = RssFeed.Parse(fetched.Body);

                        // On the first fetch a feed does not contain its whole history.
                        if (previous?.LastSuccessUtc is null)
                        {
                            var oldest = now.AddDays(-FirstNewsLookbackDays);
                            // Items without a publication date are kept, because they cannot be
                            // placed inside or outside the window.
                            items = items.Where(i => !i.PublishedAt.HasValue || i.PublishedAt >= oldest).ToList();
                        }

                        stored = await StoreAsync(LawWatchSource.Belastingdienst, feed, items, keywords, laws, now, ct);
                    }

                    total += stored;
                    // A 304 Not Modified response still counts as a success with zero new items
                    // and moves LastSuccessUtc forward.
                    statuses.Add(new LawWatchSourceStatus(feed, now, now, true, stored, null));
                }
                catch (LawWatchFetchException ex)
                {
                    // Only LawWatchFetchException is caught, so a failing feed keeps its earlier
                    // success time while other exceptions end the whole fetch.
                    statuses.Add(new LawWatchSourceStatus(feed, now, previous?.LastSuccessUtc, false, 0, Cut(ex.Message)));
                }
            }
        }

        // ---- status, audit ----

        foreach (var s in statuses)
        {
            await store.SetStatusAsync(s, ct);
            if (!s.Ok)
            {
                logger.LogWarning("Law-change tracker: {Source} failed: {Error}", s.Source, s.Error);
            }
        }

        audit.Add(
            statuses.All(s => s.Ok) ? "lawwatch.fetched" : "lawwatch.fetch_failed",
            null,
            "LawWatch",
            trigger,
            new { trigger, newItems = total, sources = statuses.Select(s => new { s.Source, s.Ok, s.NewItems, s.Error }) },
            userId,
            userName);

        // The single save writes the new items, every source status and the audit entry together;
        // an exception before this point leaves all of them unwritten.
        await db.SaveChangesAsync(ct);

        return new LawWatchFetchSummary(total, statuses);
    }

    /// <summary>
    /// Stores new items. Items whose hash is already known are skipped.
    /// </summary>
    private async Task<int> StoreAsync(
        LawWatchSource source,
        string feed,
        IReadOnlyList<SourceItem> items,
        IReadOnlyList<LawTopics.KeywordRule> keywords,
        IReadOnlyDictionary<string, List<string>> laws,
        DateTimeOffset now,
        CancellationToken ct)
    {
        if (items.Count == 0)
        {
            return 0;
        }

        var hashes = items.Select(i => HashOf(source, i.Identity)).ToList();
        // Hashes already tracked by the context are merged in because nothing is saved until the
        // end of FetchAsync, so items added by an earlier law or feed in the same run are not yet
        // in the database.
        var existing = (await db.LawWatchItems.Where(x => hashes.Contains(x.Hash)).Select(x => x.Hash).ToListAsync(ct))
            .Concat(db.LawWatchItems.Local.Select(x => x.Hash))
            .ToHashSet();

        var added = 0;
        foreach (var item in items)
        {
            var hash = HashOf(source, item.Identity);
            // HashSet.Add returns false for a known hash, which also drops duplicates within the
            // same batch, so an item that appears twice is stored once.
            if (!existing.Add(hash))
            {
                continue;
            }

            db.LawWatchItems.Add(new LawWatchItem
            {
                Id = Guid.NewGuid(),
                Source = source,
                Hash = hash,
                Title = Cut(item.Title, 500),
                Url = Cut(item.Url, 1000),
                Summary = item.Summary is null ? null : Cut(item.Summary),
                PublishedAt = item.PublishedAt,
                EffectiveDate = item.EffectiveDate,
                LawId = item.LawId,
                LawTitle = item.LawTitle is null ? null : Cut(item.LawTitle, 300),
                Feed = Cut(feed, 300),
                Topics = string.Join(',', LawTopics.Tag(item.Title, item.Summary, item.LawId, keywords, laws)),
                FetchedAt = now,
            });
            added++;
        }

        return added;
    }

    /// <summary>
    /// Retags all stored items after a change to the topics, law numbers or keywords.
    /// Returns the number of items whose topic list changed.
    /// </summary>
    public async Task<int> RetagAllAsync(LawWatchSettings settings, CancellationToken ct)
    {
        var keywords = LawTopics.ParseKeywordRules(settings.KeywordRules);
        var laws = LawTopics.ParseLawRules(settings.LawRules);

        var changed = 0;
        foreach (var item in await db.LawWatchItems.ToListAsync(ct))
        {
            var topics = string.Join(',', LawTopics.Tag(item.Title, item.Summary, item.LawId, keywords, laws));
            // Comparing the joined string counts a change in topic order as a change as well.
            if (topics != item.Topics)
            {
                item.Topics = topics;
                changed++;
            }
        }

        // Changes are only tracked here; the caller must save the context to store the new topic
        // lists.
        return changed;
    }

    /// <summary>
    /// Looks up the title of a law by its BWB id.
    /// </summary>
    public async Task<string?> LookupTitleAsync(string bwbId, CancellationToken ct)
    {
        var fetched = await SruAsync(c => BwbSru.LookupUrl(bwbId, c), ct);
        return fetched.Body is null
            ? null
            : BwbSru.Parse(fetched.Body).FirstOrDefault(i => i.LawId == bwbId)?.LawTitle;
    }

    /// <summary>
    /// SRU servers differ in how the connection parameter is addressed: the documented dash form,
    /// or the plain form. The dash form is tried first; the plain form is used when the server
    /// reports the parameter as unsupported.
    /// </summary>
    private async Task<FetchResult> SruAsync(Func<string, string> url, CancellationToken ct)
    {
        try
        {
            // The dash form is tried first; only a failure the SRU parser recognizes as an
            // unsupported parameter leads to the plain form, and every other failure passes on to
            // the caller.
            return await http.GetAsync(url("x-connection"), conditional: false, ct);
        }
        catch (LawWatchFetchException ex) when (BwbSru.IsUnsupportedParameter(ex.Message))
        {
            return await http.GetAsync(url("xconnection"), conditional: false, ct);
        }
    }

    /// <summary>
    /// Length is counted in UTF-16 code units, so a cut can split a surrogate pair. For example, a
    /// 1200-character summary is cut to its first 1000 characters.
    /// </summary>
    private static string Cut(string s, int max = 1000) => s.Length > max ? s[..max] : s;
}
