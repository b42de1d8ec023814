using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// Keeps the sanctions lists and screens customers against them.
///
/// Three things, and they must stay apart. The first is downloading a list and
/// replacing the previous copy only when the download and the read
/// <em>both</em> succeed, so a download break never empties the list. The
/// second is reading it: <see cref="SanctionsCsv"/> for the two CSVs and
/// <see cref="TerrorismListOds"/> for the spreadsheet of the national list.
/// The third is matching the customers against it (<see cref="ScreenAsync"/>).
///
/// <para>See <see cref="SanctionsMatcher"/> for the kind of matching and its limits.</para>
/// </summary>
public class SanctionsScreening(
    AppDbContext db,
    ISanctionsListSource source,
    WwftSettingsStore settings,
    AuditLog audit,
    TimeProvider clock,
    Notifier notifier,
    ILogger<SanctionsScreening> logger)
{
    /// <summary>
    /// A week: how long a list may go without a successful update before the
    /// owner is told by mail.
    /// </summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromDays(7);

    /// <summary>
    /// Enough for the UN list and the national one if they double in
    /// size. A list that comes back larger than this is almost
    /// certainly not the file it claims to be.
    /// </summary>
    public const long MaxUploadBytes = 5 * 1024 * 1024;

    /// <summary>
    /// Downloads the active lists and, for each one that downloads <em>and</em> reads,
    /// replaces our copy of it.
    ///
    /// <para>A failed download leaves the previous copy of <em>that</em> list in
    /// place and the screening runs on exactly that: screening against less is
    /// worse than screening against last week's list. A failed <em>read</em> of a
    /// file that did download is treated that way too.</para>
    ///
    /// <para>It is per-list, so one list's failure does not stop another from
    /// being replaced. Lists not chosen in settings are left alone.</para>
    /// </summary>
    public async Task<bool> UpdateListAsync(CancellationToken ct = default)
    {
        var s = await settings.GetAsync(ct);
        var updated = false;
        foreach (var list in s.ActiveLists)
            updated |= await UpdateOneAsync(s, list, ct);
        // True when at least one list was replaced. The lists are updated one after another, and a
        // failed one only makes its own result false.
        return updated;
    }

    /// <summary>
    /// Downloads one list and reads it. A failure is returned rather than
    /// thrown, so the other list may still be replaced.
    /// </summary>
    /// <param name="url">The address to read, which is not always the configured one.</param>
    private async Task<ReadResult> TryReadAsync(string code, string url, CancellationToken ct)
    {
        try
        {
            await using var stream = await source.DownloadAsync(url, ct);
            return await ReadAsync(code, stream, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return new ReadResult(null, [], ex);
        }
    }

    /// <summary>
    /// Reads a list by what it is: the two CSVs, or the national terrorism list's
    /// spreadsheet. The latter is also checked against the copy in use, so a read
    /// that lost a kind of entry does not replace one that had it
    /// (<see cref="RefuseLostKindAsync"/>).
    /// </summary>
    private async Task<ReadResult> ReadAsync(string code, Stream stream, CancellationToken ct)
    {
        var warnings = new List<string>();
        List<SanctionsName> names;
        if (code == "nl-terror")
        {
            var result = TerrorismListOds.Parse(stream);
            names = result.Names;
            warnings = result.Warnings;
            // This throws InvalidDataException inside the read. The caller's catch therefore turns
            // it into a read error, and the copy in use stays, just as for a broken download.
            await RefuseLostKindAsync(code, names, ct);
        }
        else
        {
            using var reader = new StreamReader(stream, Encoding.UTF8);
            names = SanctionsCsv.Parse(reader);
        }

        // An empty result is not a success: it is how a page that is not the list — a
        // "temporarily unavailable" notice, an error template — reads. Refusing it
        // keeps the copy that was screening yesterday.
        if (names.Count == 0)
            throw new InvalidDataException("The sanctions list has no names.");

        return new ReadResult(names, warnings, null);
    }

    /// <summary>Reads and replaces one list; says whether it did. Never throws.</summary>
    private async Task<bool> UpdateOneAsync(WwftSettings s, SanctionsListState list, CancellationToken ct)
    {
        var keys = WwftSettingsStore.StateKeys(list.Code);
        var read = await TryReadAsync(list.Code, list.Url, ct);

        // The national list is republished under new addresses from time to time, so a
        // failure here is worth one more try against the page it is listed on.
        // Only worth trying when the first address failed: a file that downloads and
        // then reads as nothing has been read, not missed.
        if (read.Error is not null && list.Code == "nl-terror"
            && !string.IsNullOrWhiteSpace(s.TerrorismPageUrl))
        {
            var found = await FindFileOnPageAsync(s.TerrorismPageUrl, list.Url, ct);
            if (found is not null)
            {
                var then = await TryReadAsync(list.Code, found, ct);
                if (then.Error is null)
                {
                    logger.LogWarning(read.Error,
                        "The national terrorism list address failed; the file was read from {Found}, linked on the list's page. The owner can take the new address over in settings.",
                        found);

                    await ReplaceAsync(list.Code, then.Names!, then.Warnings, () => audit.Add(
                        "wwft.sanctions_list_updated",
                        newValue: new { list = list.Code, then.Names!.Count, then.Warnings },
                        actorKind: "system"), ct);

                    // Stored cut to 1,000 characters so a long address fits the setting.
                    await settings.SetAsync("Wwft:TerrorismListFoundUrl", Cut(found, 1000), ct: ct);
                    await settings.SetAsync(
                        "Wwft:TerrorismListFoundReason",
                        Cut(read.Error.Message, 500),
                        ct: ct);

                    // A fetched copy replaces a hand-uploaded one.
                    await settings.SetAsync("Wwft:TerrorismListUploaded", null, ct: ct);

                    await db.SaveChangesAsync(ct);

                    // Recorded once per new address, not on every run that uses it.
                    if (s.TerrorismFoundUrl != found)
                    {
                        audit.Add(
                            "wwft.sanctions_list_address_found",
                            newValue: new { list = list.Code, configured = list.Url, found, reason = Cut(read.Error.Message, 500) },
                            actorKind: "system");
                        await db.SaveChangesAsync(ct);
                    }
                    // Success through the fallback returns here. This skips the error path below,
                    // so no stale mail is sent and no error is recorded.
                    return true;
                }
            }
        }

        // When the fallback was tried and also failed, the error recorded and mailed is the
        // configured address's, not the fallback's.
        if (read.Error is { } error)
        {
            logger.LogWarning(error, "Downloading or reading the sanctions list {List} failed; the previous copy ({Count} names) stays in use.",
                list.Code, list.EntryCount);

            await settings.SetAsync(keys.Error, Cut(error.Message, 500), ct: ct);
            await db.SaveChangesAsync(ct);

            // This is called on every failed run. The check inside limits the mail to once per
            // StaleAfter.
            await MailWhenStaleAsync(list, error.Message, ct);
            return false;
        }

        await ReplaceAsync(list.Code, read.Names!, read.Warnings, () => audit.Add(
            "wwft.sanctions_list_updated",
            newValue: new { list = list.Code, read.Names!.Count, read.Warnings },
            actorKind: "system"), ct);

        // A copy fetched from the configured address is the current state, so the
        // remembered fallback address and its reason are cleared.
        if (list.Code == "nl-terror")
        {
            await settings.SetAsync("Wwft:TerrorismListFoundUrl", null, ct: ct);
            await settings.SetAsync("Wwft:TerrorismListFoundReason", null, ct: ct);

            // A fetched copy replaces a hand-uploaded one.
            await settings.SetAsync("Wwft:TerrorismListUploaded", null, ct: ct);

            await db.SaveChangesAsync(ct);
        }
        return true;
    }

    /// <summary>
    /// Pulls the national terrorism list out of a file an owner downloaded by hand,
    /// for when the fetch cannot.
    ///
    /// <para>Where it fails, it says why and keeps the copy in use — a file that is
    /// not the list must not be allowed to empty it. The next successful fetch
    /// replaces what this puts in place.</para>
    ///
    /// <para>The file itself is never kept: it is read once, here, and the copy it
    /// produces is what screening uses.</para>
    /// </summary>
    /// <returns>Nothing when the list reads and is in effect; otherwise the reason, for the screen.</returns>
    public async Task<string?> ImportTerrorismListAsync(Stream file, string fileName, CancellationToken ct = default)
    {
        ReadResult read;
        try
        {
            // The upload goes through the same checks as a fetch, including the lost-kind refusal.
            // A bad file therefore returns a reason and leaves the copy in use.
            read = await ReadAsync("nl-terror", file, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            logger.LogWarning(ex,
                "The national terrorism list uploaded by hand ({File}) could not be read; the previous copy stays in use.",
                fileName);
            return ex.Message;
        }

        await ReplaceAsync("nl-terror", read.Names!, read.Warnings, () => audit.Add(
            "wwft.sanctions_list_uploaded",
            newValue: new { list = "nl-terror", from = Cut(fileName, 200), read.Names!.Count, read.Warnings }), ct);

        // Which file that is, so a later failure is diagnosable.
        await settings.SetAsync("Wwft:TerrorismListUploaded", Cut(fileName, 200), ct: ct);

        await db.SaveChangesAsync(ct);
        return null;
    }

    /// <summary>
    /// Replaces one list's entries with these, in a transaction, and stamps the
    /// list's state.
    /// </summary>
    private async Task ReplaceAsync(
        string code, List<SanctionsName> names, List<string> warnings, Action addAudit, CancellationToken ct)
    {
        var keys = WwftSettingsStore.StateKeys(code);

        if (warnings.Count > 0)
            logger.LogWarning("The sanctions list {List} was read with warnings: {Warnings}",
                code, string.Join(" ", warnings));

        // The delete, the inserts, the state stamps and the audit commit together. A failure
        // anywhere rolls back to the previous entries, so a list is never left half-replaced.
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // Straight to the database rather than through the change tracker:
        // thousands of rows to throw away wholesale.
        await db.WwftSanctionsEntries.Where(e => e.Source == code).ExecuteDeleteAsync(ct);

        // Saved and cleared per chunk rather than in one batch of thousands of rows.
        foreach (var chunk in names.Chunk(2000))
        {
            db.WwftSanctionsEntries.AddRange(chunk.Select(n => new WwftSanctionsEntry
            {
                Source = code,
                LogicalId = Cut(n.LogicalId, 50),
                Name = Cut(n.Name, 500),
                NormalizedName = Cut(SanctionsMatcher.Normalize(n.Name), 500),
                IsPerson = n.IsPerson,
                BirthDates = n.BirthDates is null ? null : Cut(n.BirthDates, 500),
                Programme = n.Programme is null ? null : Cut(n.Programme, 100),
                Citizenships = n.Citizenships is null ? null : Cut(n.Citizenships, 200),
                Countries = n.Countries is null ? null : Cut(n.Countries, 200),
                ListedOn = n.ListedOn is null ? null : Cut(n.ListedOn, 20),
            }));

            await db.SaveChangesAsync(ct);
            // Clearing the tracker detaches everything tracked at this point. That is why the
            // settings and the audit entry are added only after the loop. Adding them earlier
            // would drop them silently.
            db.ChangeTracker.Clear();
        }

        // Stored as UTC ticks in invariant culture so it parses back regardless of server culture.
        // The stale-mail stamp reads its own key in the same form.
        await settings.SetAsync(keys.At, clock.GetUtcNow().UtcTicks.ToString(System.Globalization.CultureInfo.InvariantCulture), ct: ct);
        await settings.SetAsync(keys.Count, names.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), ct: ct);
        await settings.SetAsync(keys.Error, null, ct: ct);
        // Only lists with a warnings key keep their warnings. For the others they are only logged
        // above.
        if (keys.Warnings is not null)
        {
            await settings.SetAsync(keys.Warnings,
                warnings.Count == 0 ? null : Cut(string.Join(" ", warnings), 1000), ct: ct);
        }

        // The audit entry is built by the caller so an upload and a fetch record different events.
        // It runs inside the transaction, after the entries are written.
        addAudit();

        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// The national terrorism list's current file, read from the list's own
    /// page — or nothing, when it cannot be read or links to no file.
    ///
    /// <para>Only called when the configured address has failed; a failure here
    /// is logged and gives nothing.</para>
    /// </summary>
    public async Task<string?> FindFileOnPageAsync(string pageUrl, string failedUrl, CancellationToken ct)
    {
        try
        {
            // A relative or malformed page address cannot resolve links, so it gives nothing
            // without a download.
            if (!Uri.TryCreate(pageUrl, UriKind.Absolute, out var page))
                return null;

            await using var stream = await source.DownloadAsync(pageUrl, ct);
            using var reader = new StreamReader(stream, Encoding.UTF8);

            // A page, not a list: the link sits well inside the first couple of
            // megabytes, and an arbitrary page is not read whole.
            var buffer = new char[2 * 1024 * 1024];
            var length = await reader.ReadBlockAsync(buffer, ct);
            var html = new string(buffer, 0, length);

            // OrderBy is stable. Links naming the list come first, and the rest keep document
            // order. The failed address is skipped so the same file is not tried twice.
            return FileLinks(html, page)
                .Where(u => !string.Equals(u, failedUrl, StringComparison.OrdinalIgnoreCase))
                .OrderBy(u => u.Contains("terrorismelijst", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .FirstOrDefault();
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            logger.LogWarning(ex, "The national terrorism list page {Page} could not be read.", pageUrl);
            return null;
        }
    }

    /// <summary>
    /// The https addresses of the spreadsheet files a page links to, in document
    /// order, deduplicated.
    ///
    /// <para>A spreadsheet, not any file: taking a linked document by mistake would
    /// fail the read with a reason that looks like the page changed.</para>
    /// </summary>
    public static List<string> FileLinks(string html, Uri page) =>
    [
        .. Regex.Matches(html, "href\\s*=\\s*[\"']([^\"'#<>]+)[\"']", RegexOptions.IgnoreCase)
            .Select(m => WebUtility.HtmlDecode(m.Groups[1].Value.Trim()))
            .Select(h => Uri.TryCreate(page, h, out var u) ? u : null)
            .Where(u => u is not null && u.Scheme == Uri.UriSchemeHttps && u.AbsolutePath.EndsWith(".ods", StringComparison.OrdinalIgnoreCase))
            .Select(u => u!.AbsoluteUri)
            .Distinct(StringComparer.OrdinalIgnoreCase),
    ];

    /// <summary>
    /// Tells the owner a list has gone <see cref="StaleAfter"/> without being updated.
    ///
    /// At most once per <see cref="StaleAfter"/> for each list; a list that has never
    /// been read is left to the settings page.
    /// </summary>
    private async Task MailWhenStaleAsync(SanctionsListState list, string error, CancellationToken ct)
    {
        var now = clock.GetUtcNow();
        // A list never updated has no UpdatedAt and gets no mail. A list updated six days ago gets
        // none either.
        if (list.UpdatedAt is not { } updated || now - updated < StaleAfter)
            return;

        // The stamp is of our sending, not the failure's. The mail and its stamp are
        // two commits, so a failure between them repeats the mail next time rather
        // than losing it.
        var key = "Wwft:SanctionsStaleMailed:" + list.Code;
        // A missing or unparsable stamp counts as never mailed, so the mail is sent.
        if (long.TryParse(await settings.GetValueAsync(key, ct), out var mailedTicks)
            && now - new DateTimeOffset(mailedTicks, TimeSpan.Zero) < StaleAfter)
        {
            return;
        }

        // The mail is queued before the stamp is saved. If the stamp fails, the next run sends the
        // mail again rather than never.
        await notifier.QueueSanctionsListStaleAsync(list.Name, updated, error, ct);
        await settings.SetAsync(key, now.UtcTicks.ToString(System.Globalization.CultureInfo.InvariantCulture), ct: ct);
        await db.SaveChangesAsync(ct);
    }

    private sealed record ReadResult(List<SanctionsName>? Names, List<string> Warnings, Exception? Error);

    /// <summary>
    /// Refuses a national-list read that lost a kind of entry (persons or
    /// organisations) the copy already in use has — because the file is produced
    /// by a spreadsheet application, and a change in how it writes the file
    /// produces a read that cannot be told apart from a file with nobody of that
    /// kind on it.
    /// </summary>
    private async Task RefuseLostKindAsync(string code, List<SanctionsName> names, CancellationToken ct)
    {
        var kinds = await db.WwftSanctionsEntries
            .AsNoTracking()
            .Where(e => e.Source == code)
            .GroupBy(e => e.IsPerson)
            .Select(g => new { IsPerson = g.Key, Count = g.Count() })
            .ToListAsync(ct);

        // On the first read there is no copy in use, so no kind is grouped and nothing is refused.
        // Afterwards a kind the copy has must appear at least once among the new names.
        foreach (var kind in kinds.Where(k => k.Count > 0))
            if (!names.Any(n => n.IsPerson == kind.IsPerson))
                throw new InvalidDataException(kind.IsPerson
                    ? "The new file has no persons any more, the previous copy had them: the layout probably changed. The previous copy stays in use."
                    : "The new file has no organisations any more, the previous copy had them: the layout probably changed. The previous copy stays in use.");
    }

    // ---------- matching ----------

    /// <summary>
    /// Screens customers against the active lists and records a possible hit
    /// for what matches and is not already recorded.
    ///
    /// Returns how many new hits were recorded.
    ///
    /// <para>Without <paramref name="customerId"/> every active customer is
    /// screened; with it, that one customer, whatever its status. Companies are
    /// screened under their names against the organisations, and the people of
    /// each customer — under the AMLR regime also those of the companies above
    /// it — against the persons.</para>
    /// </summary>
    public async Task<int> ScreenAsync(Guid? customerId = null, CancellationToken ct = default)
    {
        var s = await settings.GetAsync(ct);
        var lists = s.ActiveLists.ToDictionary(l => l.Code);
        var codes = lists.Keys.ToList();

        var entries = await db.WwftSanctionsEntries.AsNoTracking()
            .Where(e => codes.Contains(e.Source))
            .ToListAsync(ct);

        // No list with entries means the screening would find nothing — so it
        // covers no one, and nothing is recorded or withdrawn.
        if (entries.Count == 0)
            return 0;

        var customers = await db.Customers.AsNoTracking()
            .Where(c => customerId == null ? c.Status == CustomerStatus.Active : c.Id == customerId)
            // The customer's profile, for screening the company itself.
            .Select(c => new
            {
                c.Id,
                c.DisplayName,
                LegalName = c.Profile == null ? null : c.Profile.LegalName,
                Form = c.Profile == null ? LegalForm.Unknown : c.Profile.LegalForm,
                Kvk = c.Profile == null ? null : c.Profile.KvkNumber,
                Country = c.Profile == null ? null : c.Profile.Country,
            })
            .ToListAsync(ct);

        var ids = customers.Select(c => c.Id).ToList();
        var checkIds = new List<Guid>(ids);

        var people = await WwftPeople.LoadAsync(db, ids, ct);

        var peopleOf = people.ToLookup(p => p.CustomerId);

        // The people of the companies above each customer, by that customer.
        var ancestorPeople = new Dictionary<Guid, List<WwftPersonRow>>();
        if (s.Regime(WwftService.Today(clock)) == ComplianceRegime.Amlr)
        {
            var parents = await db.Customers.AsNoTracking()
                .Where(c => c.ParentCustomerId != null)
                .Select(c => new { c.Id, Parent = c.ParentCustomerId!.Value })
                .ToDictionaryAsync(c => c.Id, c => c.Parent, ct);

            // A walk up the parents that stops at a cycle, at the root and after
            // six steps.
            List<Guid> walk(Guid id)
            {
                var up = new List<Guid>();
                var cur = id;
                // The walk stops at a customer without a parent, at a repeated parent, on
                // returning to the start and after six parents. For A→B→C→A, the walk from A gives
                // [B, C].
                while (parents.TryGetValue(cur, out var p) && !up.Contains(p) && p != id && up.Count < 6)
                {
                    up.Add(p);
                    cur = p;
                }
                return up;
            }

            var ancestorsAbove = ids.ToDictionary(id => id, walk);

            var above = ancestorsAbove.Values.SelectMany(c => c).Distinct().ToList();
            checkIds.AddRange(above);
            // Ancestor people are loaded in one query for all ancestors of all screened customers,
            // not per customer.
            var parentPeople = above.Count == 0
                ? new List<WwftPersonRow>()
                : await WwftPeople.LoadAsync(db, above, ct);
            var parentPeopleOf = parentPeople.ToLookup(p => p.CustomerId);

            foreach (var (id, up) in ancestorsAbove)
                ancestorPeople[id] = up.SelectMany(a => parentPeopleOf[a]).ToList();
        }

        // Hits already recorded for these customers, so a second run does not
        // record them again — nor re-create one a staff member has reviewed.
        HashSet<(Guid Company, Guid? Person, string List)> found = [];
        // Known hits include every status, reviewed or not. A reviewed hit is therefore never
        // re-created, only left in place.
        HashSet<(Guid Company, Guid? Person, string List)> known = (await db.WwftSanctionsHits.AsNoTracking()
                .Where(h => ids.Contains(h.CustomerId))
                .Select(h => new { h.CustomerId, h.PersonId, h.ListLogicalId })
                .ToListAsync(ct))
            .Select(h => (h.CustomerId, h.PersonId, h.ListLogicalId))
            .ToHashSet();

        // Organisations and persons are each matched against their own kind.
        var organisations = SanctionsMatcher.Prepare(entries.Where(e => !e.IsPerson));
        var persons = SanctionsMatcher.Prepare(entries.Where(e => e.IsPerson));

        // Further nationalities, recorded with the person checks.
        var otherNationalities = (await db.WwftPersonChecks.AsNoTracking()
                .Where(k => checkIds.Contains(k.CustomerId) && k.OtherNationalities != null)
                .Select(k => new { k.PersonId, k.OtherNationalities })
                .ToListAsync(ct))
            .ToLookup(k => k.PersonId, k => k.OtherNationalities!);

        var now = clock.GetUtcNow();
        var added = 0;

        foreach (var c in customers)
        {
            if (c.Form != LegalForm.PrivateIndividual)
            {
                // The company itself, under each of its names, against the
                // organisations; a well-formed eight-digit register number goes
                // with it.
                var kvkOk = c.Kvk is { Length: 8 } && c.Kvk.All(char.IsAsciiDigit);
                // Distinct drops a legal name equal to the display name, so the same label is not
                // matched twice.
                foreach (var label in new[] { c.DisplayName, c.LegalName }
                             .Where(n => !string.IsNullOrWhiteSpace(n))
                             .Distinct())
                    foreach (var m in SanctionsMatcher.Match(
                        new SanctionsSubject(label!, false, null, null, c.Country, kvkOk), organisations))
                        Record(c.Id, null, label!, m);
            }

            // A person who is both the customer's own and an ancestor company's is screened once.
            // The own row comes first, so that row's details are used.
            foreach (var p in peopleOf[c.Id].Concat(ancestorPeople.GetValueOrDefault(c.Id) ?? []).DistinctBy(p => p.PersonId))
            {
                // Nationalities are split on commas, spaces and semicolons. For example, "DE, FR"
                // gives "DE" and "FR" once the empty piece between the comma and the space is
                // dropped.
                var citizenships = new[] { p.Nationality }
                    .Concat(otherNationalities[p.PersonId].SelectMany(o => o.Split(',', ' ', ';')))
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Select(n => n.Trim())
                    .ToList();

                foreach (var m in SanctionsMatcher.Match(
                    new SanctionsSubject(p.Name, IsPerson: true, p.DateOfBirth, citizenships, p.Country, false), persons))
                    Record(c.Id, p.PersonId, p.Name, m);
            }
        }

        void Record(Guid company, Guid? person, string subject, SanctionsMatch m)
        {
            // Found is filled before the known check. A match that already has a hit counts as
            // still found, and that keeps the hit from being withdrawn below.
            found.Add((company, person, m.Entry.LogicalId));

            // A hit already recorded stands as it is.
            if (!known.Add((company, person, m.Entry.LogicalId)))
                return;

            db.WwftSanctionsHits.Add(new WwftSanctionsHit
            {
                Id = Guid.NewGuid(),
                CustomerId = company,
                PersonId = person,
                SubjectName = Cut(subject, 250),
                ListLogicalId = m.Entry.LogicalId,
                ListName = m.Entry.Name,
                ListBirthDates = m.Entry.BirthDates,
                ListProgramme = m.Entry.Programme,
                ListSource = m.Entry.Source,
                // The date our copy of the list was last updated; null when it
                // has no such date.
                ListDate = lists.TryGetValue(m.Entry.Source, out var list)
                    && list.UpdatedAt is { } updated
                    ? DateOnly.FromDateTime(updated.UtcDateTime)
                    : null,
                ListListedOn = m.Entry.ListedOn,
                Score = m.Score,
                MatchReasons = m.Reasons is { Count: > 0 }
                    ? Cut(SanctionsReasons.ToJson(m.Reasons), 2000)
                    : null,
                Status = WwftHitStatus.Possible,
                FoundAt = now,
            });

            audit.Add("wwft.sanctions_possible_match", company, "WwftSanctionsHit", m.Entry.LogicalId,
                new { subject, list = m.Entry.Name, source = m.Entry.Source, m.Score },
                actorKind: "system");
            added++;
        }

        // A possible hit that no longer reads as that evidence is withdrawn rather
        // than left to sit as a new "possible match" someone reads for nothing. Only
        // for the customers this run screened: another client's review is not this
        // run's to change. Reviewed hits stay — someone made that call.
        var withdrawnFrom = new HashSet<Guid>();
        // The hits are loaded and then filtered in memory because the tuple set cannot be
        // translated to SQL. Only unreviewed possible hits of the screened customers are
        // candidates.
        var stale = (await db.WwftSanctionsHits
                .Where(h => ids.Contains(h.CustomerId) && h.Status == WwftHitStatus.Possible && h.ReviewedAt == null)
                .ToListAsync(ct))
            .Where(h => !found.Contains((h.CustomerId, h.PersonId, h.ListLogicalId)));
        foreach (var h in stale)
        {
            // Hits added in this run are in found, so they never appear among the stale ones.
            db.WwftSanctionsHits.Remove(h);
            withdrawnFrom.Add(h.CustomerId);
            audit.Add("wwft.sanctions_match_withdrawn", h.CustomerId, "WwftSanctionsHit", h.ListLogicalId,
                new { subject = h.SubjectName, list = h.ListName, h.Score },
                actorKind: "system");
        }

        // This single save writes the new hits, the removals and their audit entries together.
        await db.SaveChangesAsync(ct);

        if (withdrawnFrom.Count > 0)
        {
            // Only completed files that still carry review-needed data are looked at, and only for
            // customers who lost a hit.
            var unreviewed = await db.WwftFiles
                .Where(f => withdrawnFrom.Contains(f.CustomerId)
                    && f.CompletedAt != null && f.ReviewNeededJson != null)
                .ToListAsync(ct);
            // The hits are reloaded after the save, so the withdrawn ones are gone. Only what
            // remains is handed to the review step.
            var hits = (await db.WwftSanctionsHits
                    .Where(h => withdrawnFrom.Contains(h.CustomerId))
                    .ToListAsync(ct))
                .ToLookup(h => h.CustomerId);
            foreach (var file in unreviewed)
                WwftReviewTriggers.WithdrawClearedSanctions(file, hits[file.CustomerId], s, now, audit, "system");
            await db.SaveChangesAsync(ct);
        }

        return added;
    }

    /// <summary>
    /// The value is cut, not shortened with a marker. For example, Cut("abcdef", 3) gives "abc". A
    /// value at or under max is returned as is.
    /// </summary>
    private static string Cut(string value, int max)
    {
        if (value.Length > max)
            return value.Substring(0, max);
        return value;
    }
}
