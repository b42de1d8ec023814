/*
 * Pulls pages of subsidy schemes from the RVO open-data feed, stores them as scheme rows with a
 * version row for each new or changed entry, and recomputes which non-private clients each scheme
 * matches. FetchAsync runs the steps in order: the page loop, StoreAsync, a save, RematchAsync,
 * then the source status, an audit entry and a second save. Matching must run after the save,
 * because RematchAsync reads schemes with a fresh no-tracking query that does not see unsaved
 * rows. Change detection compares the SHA-256 hash from HashOf with the stored ContentHash.
 */
using CustomerPortal.Data;
using CustomerPortal.Services.LawWatch;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Rvo;

/// <summary>Fetches the RVO catalogue and matches it to the customer base.</summary>
public class RvoTracker
{
    private readonly AppDbContext _db;
    private readonly RvoSettingsStore _store;
    private readonly LawWatchHttp _http;
    private readonly ClientFactsLoader _facts;
    private readonly AuditLog _audit;
    private readonly TimeProvider _clock;
    private readonly ILogger<RvoTracker> _logger;

    public RvoTracker(AppDbContext db, RvoSettingsStore store, LawWatchHttp http,
        ClientFactsLoader facts, AuditLog audit, TimeProvider clock, ILogger<RvoTracker> logger)
    {
        _db = db;
        _store = store;
        _http = http;
        _facts = facts;
        _audit = audit;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>One fetch. Pages until a page is already seen; stores what it finds.</summary>
    public async Task<RvoFetchSummary> FetchAsync(string trigger, Guid? userId, string? userName, CancellationToken ct)
    {
        // Taken once, so every scheme row, version row and status written by this fetch carries
        // the same timestamp; RematchAsync reads its own time.
        var now = _clock.GetUtcNow();
        // Read before fetching, so a failed run can carry the last success time forward.
        var previous = await _store.GetStatusAsync(ct);

        var items = new List<RvoItem>();
        // Case-insensitive, like the lookup dictionary in StoreAsync, so ids differing only in
        // case count as one scheme.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? error = null;
        var pages = 0;
        try
        {
            // At most 40 requests per fetch; an empty page or a repeated first id ends the loop
            // sooner.
            for (var page = 0; page < 40; page++)
            {
                var fetch = await _http.GetAsync(RvoOpenData.PageUrl(page), conditional: true, ct);
                pages++;
                // A null body is treated as an empty page, which ends the loop below.
                var batch = fetch.Body is null ? [] : RvoOpenData.Parse(fetch.Body);
                // Only the first page is sampled, and the stored sample is left alone when Sample
                // returns null.
                if (page == 0 && fetch.Body is not null)
                {
                    var sample = RvoOpenData.Sample(fetch.Body, 4000);
                    if (sample is not null)
                        await _store.Values.SetValueAsync("Rvo:SampleRaw", sample, ct);
                }

                // A page already seen means the feed is either cycling or we have run past
                // the end of it. Either way, stop rather than spend the rest of the budget.
                if (batch.Count == 0 || seen.Contains(batch[0].Id))
                    break;
                // seen.Add returns false for an id already collected, so only the first copy of a
                // scheme is kept, whether repeated within a page or across pages.
                foreach (var i in batch.Where(i => seen.Add(i.Id)))
                    items.Add(i);
            }
        }
        catch (LawWatchFetchException ex)
        {
            // Only this exception type is caught; the message is capped at 1000 characters. Items
            // gathered before the failure are discarded, since nothing is stored when error is
            // set.
            error = ex.Message.Length > 1000 ? ex.Message[..1000] : ex.Message;
        }

        // These stay zero on the failure path and still go into the status and audit.
        var (added, changed, newMatches) = (0, 0, 0);
        if (error is null)
        {
            (added, changed) = await StoreAsync(items, now, ct);
            // Saves the new and changed schemes before matching reads them back.
            await _db.SaveChangesAsync(ct);
            newMatches = await RematchAsync(await _store.GetAsync(ct), ct);
        }
        else
            _logger.LogWarning("RVO subsidies: the fetch failed: {Error}", error);

        var ok = error is null;
        // On success LastSuccessUtc becomes now; on failure it keeps the previous value, or null
        // when no status was stored yet. The change count reported is added plus changed.
        await _store.SetStatusAsync(new LawWatchSourceStatus(
            "rvo.nl", now, ok ? now : previous?.LastSuccessUtc, ok, added + changed, error), ct);
        _audit.Add(
            ok ? "rvo.fetched" : "rvo.fetch_failed", targetType: "Rvo", targetId: trigger,
            detail: new { trigger, pages, items = items.Count, added, changed, newMatches, error },
            userId: userId, userName: userName);
        // On the failure path this is the only save in FetchAsync.
        await _db.SaveChangesAsync(ct);

        return new RvoFetchSummary(ok, pages, items.Count, added, changed, newMatches, error);
    }

    /// <summary>A hash of everything we store. Opening and closing dates are stored as what
    /// they are, so the date crossing midnight is not a change on its own.</summary>
    public static string HashOf(RvoItem i) => Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join("\u001F",
            i.Title, i.Url, i.Intro, i.Type, string.Join("\n", i.Sectors), string.Join("\n", i.Targets),
            string.Join("\n", i.Subjects), string.Join("\n", i.Tags),
            string.Join("\n", i.Countries), i.Changed?.ToString("O"), i.Status, i.OpensOn?.ToString("O"), i.ClosesOn?.ToString("O")))))
        .ToLowerInvariant();

    /// <summary>Add new schemes, update changed ones. Returns added and changed.</summary>
    public async Task<(int Added, int Changed)> StoreAsync(IReadOnlyList<RvoItem> items, DateTimeOffset now, CancellationToken ct)
    {
        var ids = items.Select(i => i.Id).ToList();
        // Loads only the stored schemes whose ids appear in this batch, keyed without regard to
        // case.
        var existing = await _db.RvoSchemes.Where(s => ids.Contains(s.RvoId))
            .ToDictionaryAsync(s => s.RvoId, StringComparer.OrdinalIgnoreCase, ct);
        var added = 0;
        var changed = 0;

        foreach (var item in items)
        {
            var hash = HashOf(item);
            if (!existing.TryGetValue(item.Id, out var scheme))
            {
                // The stored RvoId is capped at 100 characters, while the lookup key stays the
                // full id.
                scheme = new RvoScheme { Id = Guid.NewGuid(), RvoId = Cut(item.Id, 100), FirstSeenAt = now };
                _db.RvoSchemes.Add(scheme);
                // Registering the new row means a later item with the same id finds it, and with
                // an equal hash adds no second version.
                existing[item.Id] = scheme;
                // Fill must run before Version, which copies the title, dates and hash from the
                // scheme.
                Fill(scheme, item, hash, now);
                _db.RvoSchemeVersions.Add(Version(scheme, "new", now));
                added++;
            }
            else if (scheme.ContentHash != hash)
            {
                Fill(scheme, item, hash, now);
                _db.RvoSchemeVersions.Add(Version(scheme, "changed", now));
                changed++;
            }

            // Nothing else changes between polls, so seeing it again is the only update.
            scheme.LastSeenAt = now;
        }
        return (added, changed);
    }

    /// <summary>
    /// Copies an item onto a scheme, capping each text field. List fields are joined by
    /// RvoMatching.Join and then capped at 2000 characters. Runs only on add or hash change, so
    /// LastChangedAt marks real content changes.
    /// </summary>
    private static void Fill(RvoScheme s, RvoItem i, string hash, DateTimeOffset now)
    {
        s.Title = Cut(i.Title, 500);
        s.Url = Cut(i.Url, 1000);
        // Intro and Status keep null rather than becoming empty text.
        s.Intro = i.Intro is null ? null : Cut(i.Intro, 2000);
        s.Type = Cut(i.Type, 50);
        s.Sectors = Cut(RvoMatching.Join(i.Sectors), 2000);
        s.Targets = Cut(RvoMatching.Join(i.Targets), 2000);
        s.Subjects = Cut(RvoMatching.Join(i.Subjects), 2000);
        s.Tags = Cut(RvoMatching.Join(i.Tags), 2000);
        s.Countries = Cut(RvoMatching.Join(i.Countries), 2000);
        s.CreatedAtRvo = i.Created;
        s.ChangedAtRvo = i.Changed;
        s.Status = i.Status is null ? null : Cut(i.Status, 100);
        s.OpensOn = i.OpensOn;
        s.ClosesOn = i.ClosesOn;
        // Worked out from the title and intro text, not from Status or the dates.
        s.LooksClosed = RvoOpenData.LooksClosed(i.Title, i.Intro);
        s.ContentHash = hash;
        s.LastChangedAt = now;
    }

    /// <summary>
    /// A snapshot of the scheme as just filled, tagged "new" or "changed".
    /// </summary>
    private static RvoSchemeVersion Version(RvoScheme s, string kind, DateTimeOffset now) => new()
    {
        Id = Guid.NewGuid(),
        SchemeId = s.Id,
        Kind = kind,
        Title = s.Title,
        ChangedAtRvo = s.ChangedAtRvo,
        ContentHash = s.ContentHash,
        SeenAt = now,
    };

    /// <summary>Every real client as a matching target, with its SBI codes and postcode.</summary>
    public async Task<List<RvoCompany>> CompaniesAsync(Guid? accountManagerId, CancellationToken ct)
    {
        // Private clients are dropped; RematchAsync passes a null manager id.
        var clients = (await _facts.LoadAsync(accountManagerId, ct))
            .Where(c => !c.IsPrivate)
            .ToList();
        var ids = clients.Select(c => c.CustomerId).ToList();

        // Ordered by Position so each customer's group below keeps that order, because GroupBy
        // keeps the source order within a group.
        var sbi = await _db.CompanySbiActivities.AsNoTracking()
            .Where(a => ids.Contains(a.CustomerId))
            .OrderBy(a => a.Position)
            .Select(a => new { a.CustomerId, a.Code, a.Description })
            .ToListAsync(ct);
        var byCustomer = sbi.GroupBy(a => a.CustomerId).ToDictionary(g => g.Key, g => g.ToList());

        // DistinctBy keeps the first profile per customer so ToDictionary cannot meet a duplicate
        // key; no order decides which profile that is.
        var postcodes = (await _db.CompanyProfiles.AsNoTracking()
            .Where(p => ids.Contains(p.CustomerId))
            .Select(p => new { p.CustomerId, p.Postcode })
            .ToListAsync(ct)).DistinctBy(p => p.CustomerId).ToDictionary(p => p.CustomerId, p => p.Postcode);

        return clients.Select(c =>
        {
            // A client with no SBI rows gets empty code and description lists.
            var acts = byCustomer.GetValueOrDefault(c.CustomerId) ?? [];
            // A missing description falls back to the SBI section name, and nulls are dropped, so
            // the description list can be shorter than the code list.
            return new RvoCompany(
                c,
                acts.Select(a => a.Code).ToList(),
                acts.Select(a => a.Description ?? Companies.SbiCodes.Section(a.Code)?.Item2)
                    .OfType<string>().ToList(),
                RvoRegions.FromPostcode(postcodes.GetValueOrDefault(c.CustomerId)));
        }).ToList();
    }

    /// <summary>Recompute every match. New ones are opened for the first time.</summary>
    public async Task<int> RematchAsync(RvoSettings settings, CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        // The UTC calendar date, which the rules use for opening and closing checks.
        var today = DateOnly.FromDateTime(now.UtcDateTime);
        var rules = RvoMatching.From(settings, today);

        var schemes = await _db.RvoSchemes.AsNoTracking().ToListAsync(ct);
        var companies = await CompaniesAsync(null, ct);
        var hits = RvoMatching.MatchAll(schemes, companies, rules);

        // Loaded with tracking so the edits below are written by the final save; ToDictionary
        // needs one row per customer and scheme pair.
        var existing = await _db.RvoMatches.ToListAsync(ct);
        var byPair = existing.ToDictionary(m => (m.CustomerId, m.SchemeId));

        // Pairs hit in this run; any active row outside this set is switched off below.
        var current = new HashSet<(Guid, Guid)>();
        var added = 0;
        foreach (var (schemeId, schemeHits) in hits)
        {
            foreach (var hit in schemeHits)
            {
                var pair = (hit.CustomerId, schemeId);
                current.Add(pair);
                var reasons = Cut(string.Join("\n", hit.Reasons), 2000);
                if (byPair.TryGetValue(pair, out var match))
                {
                    // Reasons are refreshed and the row is reactivated, while Status and
                    // FirstMatchedAt are kept as they were.
                    match.Reasons = reasons;
                    match.LastMatchedAt = now;
                    match.Active = true;
                    continue;
                }
                _db.RvoMatches.Add(new RvoMatch
                {
                    Id = Guid.NewGuid(),
                    CustomerId = hit.CustomerId,
                    SchemeId = schemeId,
                    Reasons = reasons,
                    Active = true,
                    FirstMatchedAt = now,
                    LastMatchedAt = now,
                    Status = RvoMatchStatus.New,
                });
                // Counts only pairs with no row yet: a pair switched off earlier and firing again
                // is reactivated but not counted.
                added++;
            }
        }

        // A match that no longer fires is switched off rather than removed: if a criterion is
        // put back, the same row picks up with everything that has been recorded against it.
        foreach (var m in existing.Where(m => m.Active && !current.Contains((m.CustomerId, m.SchemeId))))
            m.Active = false;

        await _db.SaveChangesAsync(ct);
        return added;
    }

    /// <summary>
    /// Plain truncation to a prefix, for example Cut("abcdef", 4) gives "abcd"; callers check
    /// nullable fields before calling.
    /// </summary>
    private static string Cut(string s, int max) => s.Length <= max ? s : s[..max];
}
