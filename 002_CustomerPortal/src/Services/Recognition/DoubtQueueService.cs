using System.Security.Cryptography;
using CustomerPortal.Data;
using CustomerPortal.Services.BulkIntake;
using CustomerPortal.Services.DocumentRequests;
using CustomerPortal.Services.M365;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Recognition;

/// What doubts exist in the shop — one queue across both sources — and
/// the holding/correction space the queue needs: marks that do not
/// touch the stored read, on-demand extraction of the exact original
/// bytes, and the join back into the read they doubted.
public class DoubtQueueService(
    AppDbContext db,
    AuditLog audit,
    TimeProvider clock,
    LearnedLayoutService layouts,
    RecognitionAnalyzer analyzer,
    TextExtractor extractor,
    IOcrEngine ocr,
    GraphConnector connector,
    BulkIntakeStorage storage,
    PreReadStore preReads,
    BulkIntakeProcessor bulk)
{
    /// Below this, a read guess came with a shrug and belongs in a
    /// human's hands.
    public const int LowConfidence = 60;

    /// Upper bound on the intake rows scanned when a template rereads
    /// what it now claims.
    public const int MaxScan = 3000;

    /// <summary>
    /// Reason codes for a file whose text could not be read at all.
    /// </summary>
    private static readonly string[] NotReadable =
        ["unsupported", "too_large", "protected", "no_text", "ocr_unavailable", "garbled", "missing"];

    /// <summary>
    /// Intake reasons that mean the type itself is in doubt.
    /// </summary>
    private static readonly string[] IntakeDoubt = ["name_hint", "name_type", "type"];

    /// What each type needs, so the queue shows what is WRONG — not a
    /// risk score, a value count, or anything else a person cannot act
    /// on.
    ///
    /// By EACH OF: the same fact can be empty for two different reasons
    /// — the person told us it is not in the document, or we could not
    /// find it — and only the second needs anyone. A group that was
    /// marked absent is finished, exactly as a group that was read.
    public static IReadOnlyList<string> Missing(string? type, IEnumerable<string> factKeys,
        IEnumerable<string> absent)
    {
        // An unknown or null type has no required facts, so nothing is reported missing.
        if (type is null || !KeyFacts.TryGetValue(type, out var groups)) return [];
        var have = factKeys.ToHashSet(StringComparer.Ordinal);
        var skip = absent.ToHashSet(StringComparer.Ordinal);
        // A group is missing only when none of its synonyms was read and none was marked absent;
        // the first key names the group. Example: payslip with only "gross-pay" read is complete.
        return groups
            .Where(g => !g.Any(have.Contains) && !g.Any(skip.Contains))
            .Select(g => g[0]).ToList();
    }

    /// ONE reason a read is sent for a person to look at, and its
    /// code — or null when it can be trusted. `type` is null for a
    /// non-archivable file: the read has no type by definition, and
    /// the known-type checks must not fire on it.
    ///
    /// Reason CODES, never English strings: the code is stored and
    /// compared in every language, the words render at display and
    /// are translatable.
    public static (string Code, IReadOnlyList<string> Missing)? Doubt(string? type, int? confidence,
        bool learnedLayout, IEnumerable<string> factKeys, IEnumerable<string> absent)
        => DocumentTypes.IsConfirmedOther(type, confidence) ? null
          : type is null or "other" ? ("unknown", [])
          : !learnedLayout && confidence < LowConfidence ? ("low", [])
          : Missing(type, factKeys, absent) is { Count: > 0 } key ? ("missing", key)
          : null;

    public static readonly IReadOnlyDictionary<string, string[][]> KeyFacts =
        // Each group is a set of SYNONYMS — one of them being present
        // satisfies the group.
        new Dictionary<string, string[][]>(StringComparer.Ordinal)
        {
            ["annual-statement"] =        [["fiscal-wage"], ["wage-tax"]],
            ["payslip"] =                 [["net-pay", "gross-pay"]],
            ["bank-statement"] =          [["iban"]],
            ["financial-annual-overview"] = [["iban"]],
            ["woz"] =                     [["woz-value"]],
            ["kvk-extract"] =             [["kvk"]],
            ["income-tax-assessment"] =   [["amount-due", "amount-refund"]],
            ["provisional-assessment"] =  [["amount-due", "amount-refund"]],
            ["corporate-tax"] =           [["amount-due", "amount-refund"]],
            ["vat-return"] =              [["amount-due", "amount-refund"]],
            ["invoice"] =                 [["total"]],
            ["purchase-invoice"] =        [["total"]],
            ["sales-invoice"] =           [["total"]],
            ["mortgage-statement"] =      [["interest-paid", "debt"]],
            ["investment-statement"] =    [["value-jan1", "value-dec31"]],
            ["loan-statement"] =          [["debt-jan1", "debt-dec31"]],
        };

    /// Who sent it — the grouping the queue sorts on. A letterhead or
    /// KvK key from the fingerprint wins; otherwise the first words of
    /// the text name the sender. Null when there is too little text.
    private static (string Key, string Name)? SenderOf(string text)
    {
        // Fingerprint keys carry prefixes; only letterhead and KvK keys identify a sender firmly
        // enough to group on.
        var (keys, words) = LearnedLayouts.Fingerprint(text);
        if (keys.FirstOrDefault(i => i.StartsWith("lh:", StringComparison.Ordinal)
            || i.StartsWith("kvk:", StringComparison.Ordinal)) is { } n) return ("f:" + n, string.Join(' ', words.Take(3)));
        // The "f:" and "h:" prefixes keep fingerprint keys and heading keys from colliding. Fewer
        // than two words gives no sender.
        return words.Count < 2 ? null : ("h:" + string.Join(' ', words.Take(4)), string.Join(' ', words.Take(3)));
    }

    /// The documents a person should look at, for this viewer: read uploads whose type or key
    /// facts are in doubt, and intake files whose type is. Handled and not-relevant ones are
    /// gone; skipped ones come last. DoneToday counts this person's decisions since midnight.
    public async Task<DoubtQueue> ListAsync(DocumentRequestViewer viewer, string? byName, CancellationToken ct = default)
    {
        var marks = await db.RecognitionDoubtMarks.AsNoTracking().ToDictionaryAsync(m => m.Id, ct);
        var customers = await db.Customers.AsNoTracking()
            .Select(c => new { c.Id, c.DisplayName, c.AccountManagerId }).ToListAsync(ct);
        var visible = customers.Where(c => viewer.MayManage(c.AccountManagerId)).ToDictionary(c => c.Id, c => c.DisplayName);
        var items = new List<DoubtItem>();
        var jobs = await db.DocumentRecognitions.AsNoTracking()
            .Where(r => (r.Status == RecognitionStatus.Done || r.Status == RecognitionStatus.NotRecognised) && !r.Sensitive)
            .OrderByDescending(r => r.FinishedAt).Take(MaxScan)
            .Select(r => new { r.Id, r.FileName, r.CustomerId, r.DocumentType, r.TypeConfidence, r.TemplateId, r.FactsJson, r.ReasonCode, r.Text, r.FinishedAt })
            .ToListAsync(ct);
        var templateIds = jobs.Where(r => r.TemplateId != null).Select(r => r.TemplateId!.Value).Distinct().ToList();
        var templates = await db.RecognitionTemplates.AsNoTracking().Where(t => templateIds.Contains(t.Id)).ToDictionaryAsync(t => t.Id, ct);
        foreach (var r in jobs.Where(r => visible.ContainsKey(r.CustomerId) && !NotReadable.Contains(r.ReasonCode)))
        {
            var facts = RecognitionView.ParseList<DocumentFact>(r.FactsJson).Select(f => f.Key);
            var absent = TeachGuide.AbsentKeys(r.TemplateId is { } t ? templates.GetValueOrDefault(t) : null);
            if (Doubt(r.DocumentType, r.TypeConfidence, r.TemplateId != null, facts, absent) is not { } doubt) continue;
            var sender = SenderOf(r.Text ?? "");
            items.Add(new DoubtItem("upload", r.Id, r.FileName, r.CustomerId, visible[r.CustomerId], doubt.Code,
                r.DocumentType, r.TypeConfidence, doubt.Missing, sender?.Key, sender?.Name, r.FinishedAt ?? DateTimeOffset.MinValue, false));
        }
        var intake = await db.BulkIntakeItems.AsNoTracking()
            .Where(i => i.Status == BulkItemStatus.Read && !i.BucketByStaff && i.CustomerId != null)
            .OrderByDescending(i => i.ReadAt).Take(MaxScan).ToListAsync(ct);
        foreach (var i in intake.Where(i => visible.ContainsKey(i.CustomerId!.Value)
                     && (IntakeDoubt.Contains(i.Reason) || i.Confidence < LowConfidence)))
        {
            items.Add(new DoubtItem("intake", i.Id, i.FileName, i.CustomerId, visible[i.CustomerId!.Value], i.Reason ?? "low",
                i.DocumentType, i.Confidence, [], i.Sender, i.Sender, i.ReadAt ?? DateTimeOffset.MinValue, false));
        }
        items = items.Where(i => marks.GetValueOrDefault(i.Id) is not { State: DoubtMarkState.Handled or DoubtMarkState.NotRelevant })
            .Select(i => i with { Skipped = marks.ContainsKey(i.Id) }).ToList();
        var senders = items.Where(i => i.SenderKey != null).GroupBy(i => i.SenderKey!).ToDictionary(g => g.Key, g => g.Count());
        items = items.Select(i => i with { SameSender = i.SenderKey is { } key ? senders[key] : 1 })
            .OrderBy(i => i.Skipped).ThenByDescending(i => i.SameSender).ThenBy(i => i.SenderKey).ThenByDescending(i => i.At).ToList();
        var midnight = new DateTimeOffset(clock.GetLocalNow().Date, clock.GetLocalNow().Offset);
        var done = marks.Values.Count(m => m.ByName == byName && m.State != DoubtMarkState.Skipped && m.MarkedAt >= midnight);
        return new DoubtQueue(items, done);
    }

    /// One document of this viewer's queue, with what is needed to read and teach it; null when
    /// the viewer may not see it or it is no longer in doubt.
    public async Task<DoubtDocument?> FindAsync(DocumentRequestViewer viewer, string? source, Guid id, CancellationToken ct = default)
    {
        var item = (await ListAsync(viewer, null, ct)).Items.FirstOrDefault(i => i.Id == id && (source is null || i.Source == source));
        if (item is null) return null;
        if (item.Source == "upload")
            return new DoubtDocument(item, await db.DocumentRecognitions.SingleAsync(r => r.Id == id, ct), null, null);
        var row = await db.BulkIntakeItems.AsNoTracking().SingleAsync(i => i.Id == id, ct);
        var job = new DocumentRecognition
        {
            Id = row.Id, UploadId = row.UploadId ?? Guid.Empty, CustomerId = row.CustomerId!.Value, FileName = row.FileName,
            DocumentType = row.DocumentType, TypeConfidence = row.Confidence, TemplateId = row.TemplateId, DetectedYear = row.Year,
        };
        return new DoubtDocument(item, job, row.BulkIntakeId, storage.ItemPath(row.BulkIntakeId, row.Id));
    }

    /// The file's text — the original the worker read, or the picture's
    /// exact bytes — read on demand. Null when the bytes are gone; the
    /// view falls back to the stored read.
    public async Task<ExtractedText?> ExtractAsync(DoubtDocument doc, CancellationToken ct = default)
    {
        try
        {
            if (doc.FilePath is { } path)
            {
                // A stored pre-read is reused unless the file is an Office file whose pre-read
                // lacks boxes; such a read is redone from the file bytes instead.
                if (preReads.Load(path) is { } pre && (!OfficeReading.IsOffice(doc.Job.FileName) || pre.Extracted.Boxes != null)) return pre.Extracted;
                var read = await extractor.ExtractAsync(doc.Job.FileName, await File.ReadAllBytesAsync(path, ct), ct);
                // Only a complete read is cached, stamped with the current rules so a later rules
                // change can tell the cached read apart.
                if (PreRead.IsComplete(doc.Job.FileName, read))
                    preReads.Save(path, new(read, await RecognitionRulesStamp.ComputeAsync(db, ct)));
                return read;
            }
            // Without a local file the bytes come from the connected store, and the same edit the
            // worker applied is replayed so the text matches what it read.
            var bytes = await RecognitionWorker.DownloadAsync(db, connector, doc.Job, ct);
            var edited = await RecognitionWorker.EditedAsync(ocr, doc.Job, bytes, ct);
            return await extractor.ExtractAsync(doc.Job.FileName, edited, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// The file's bytes, for the preview. Null when they are gone.
    public async Task<byte[]?> ContentAsync(DoubtDocument doc, CancellationToken ct = default)
    {
        try
        {
            return doc.FilePath is { } path
                ? await File.ReadAllBytesAsync(path, ct)
                : await RecognitionWorker.DownloadAsync(db, connector, doc.Job, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    // ===== marks — they shape the queue, never the archived read =====

    /// One mark per document, whatever its state.
    public async Task MarkAsync(DoubtDocument doc, DoubtMarkState state, string? byName,
        CancellationToken ct = default)
    {
        // The mark shares the queue item's id, so there is at most one mark per document; a new
        // state overwrites the old one.
        var existing = await db.RecognitionDoubtMarks.SingleOrDefaultAsync(m => m.Id == doc.Item.Id, ct);
        if (existing == null)
        {
            existing = new RecognitionDoubtMark { Id = doc.Item.Id, Source = doc.Item.Source };
            db.RecognitionDoubtMarks.Add(existing);
        }
        existing.State = state;
        // Time comes from the injected clock so tests can fix it.
        existing.MarkedAt = clock.GetUtcNow();
        existing.ByName = byName;
        audit.Add("recognition.doubt_marked", doc.Item.CustomerId,
            doc.Item.Source == "intake" ? "BulkIntakeItem" : "DocumentRecognition", doc.Item.Id.ToString(),
            new { source = doc.Item.Source, state = state.ToString(), reason = doc.Item.Reason });
        await db.SaveChangesAsync(ct);
    }

    /// Type one in a list the names do not cover — and retype a document
    /// that already has one. The intake rows the resulting template now
    /// claims are read again.
    public async Task<RecognitionTemplate?> SetTypeAsync(DoubtDocument doc, string type, string? byName,
        CancellationToken ct = default)
    {
        // Without text or a customer nothing is taught, and null is returned.
        if (await ExtractAsync(doc, ct) is not { } extracted || doc.Item.CustomerId is not { } customerId) return null;
        var template = await layouts.SetTypeAsync(doc.Job, extracted, customerId, type, await analyzer.ContextAsync(customerId, ct), byName, ct);
        await RereadIntakeAsync(template, doc, ct);
        return template;
    }

    /// "Other" that is true, proven on one document: an uploaded
    /// document's confident "other" is confirmed, and the document is
    /// marked handled so it leaves the queue.
    public async Task ConfirmOtherAsync(DoubtDocument doc, string? byName, CancellationToken ct = default)
    {
        // Only uploads carry a read to confirm; intake items are just marked handled.
        if (doc.Item.Source == "upload")
            await layouts.ConfirmOtherAsync(doc.Job, ct);
        await MarkAsync(doc, DoubtMarkState.Handled, byName, ct);
    }

    /// A guided review: each needed fact is answered exactly once —
    /// taught from its place or logged as absent — then the intake rows
    /// the template claims are read again, and the document is marked
    /// handled when no answer went wrong.
    public async Task<(int Taught, int Absent, IReadOnlyList<string> Wrong, int Typed)?> GuideAsync(DoubtDocument doc,
        IReadOnlyList<GuideAnswer> answers, string? byName, CancellationToken ct = default)
    {
        if (await ExtractAsync(doc, ct) is not { } extracted) return null;
        var (taught, absent, wrong, template, typed) = await layouts.TeachManyAsync(doc.Job, extracted, doc.Item.CustomerId, answers, byName, ct);
        audit.Add("recognition.guide_saved", doc.Item.CustomerId,
            doc.Item.Source == "intake" ? "BulkIntakeItem" : "DocumentRecognition", doc.Item.Id.ToString(),
            new { source = doc.Item.Source, taught, absent, held = answers.Count(a => a.State == "ok"),
                wrong, typed, layout = template?.Name });
        // The guide results are saved before rereading so the reread sees the updated template.
        await db.SaveChangesAsync(ct);
        if (template != null) await RereadIntakeAsync(template, doc, ct);
        // Any wrong answer leaves the document in the queue for another look.
        if (wrong.Count == 0) await MarkAsync(doc, DoubtMarkState.Handled, byName, ct);
        return (taught, absent, wrong, typed);
    }

    /// One fact taught from the words a person picked on a page. When a
    /// template was taught, the intake rows it now claims are read again.
    /// "file" when the document's bytes are gone.
    public async Task<(TaughtResult?, string?)> TeachAsync(DoubtDocument doc, string field, int page,
        IReadOnlyList<int> words, IReadOnlyList<int> label, string? byName, CancellationToken ct = default)
    {
        if (await ExtractAsync(doc, ct) is not { } extracted) return (null, "file");
        var result = await layouts.TeachAsync(doc.Job, extracted, doc.Item.CustomerId, field, page, words, label, byName, ct);
        // Rereading happens only when teaching produced a template; a failure code is passed back
        // unchanged.
        if (result.Item1 is { } taughtResult) await RereadIntakeAsync(taughtResult.Template, doc, ct);
        return result;
    }

    /// Everything the template will now claim — the taught document,
    /// rows already on the template, rows whose sender matches its name,
    /// or untyped rows whose fingerprint matches above the same bar as
    /// any guess — rejoins the worker's backlog.
    public async Task<int> RereadIntakeAsync(RecognitionTemplate template, DoubtDocument? taught = null, CancellationToken ct = default)
    {
        var ids = LearnedLayouts.ParseJson<string>(template.IdsJson);
        var words = LearnedLayouts.ParseJson<string>(template.HeaderWordsJson);
        var name = DocumentClassifier.Normalize(template.Name);
        // Only read, non-staff-bucketed items of intakes ready for review are candidates; rows are
        // read untracked since nothing here changes them.
        var rows = await db.BulkIntakeItems.AsNoTracking()
            .Join(db.BulkIntakes.AsNoTracking(), i => i.BulkIntakeId, b => b.Id, (i, b) => new { i, b })
            .Where(x => x.b.Status == BulkIntakeStatus.ReadyForReview && x.i.Status == BulkItemStatus.Read && !x.i.BucketByStaff)
            .Select(x => new { x.i.Id, x.i.BulkIntakeId, x.i.TemplateId, x.i.Sender, x.i.FileName })
            .Take(MaxScan).ToListAsync(ct);
        var exposed = new List<Guid>();
        foreach (var row in rows)
        {
            // The taught document, rows already on this template and rows whose normalized sender
            // equals the template's normalized name are always reread, without a fingerprint
            // check.
            if (row.Id == taught?.Item.Id || row.TemplateId == template.Id ||
                (row.Sender != null && DocumentClassifier.Normalize(row.Sender) == name)) { exposed.Add(row.Id); continue; }
            // Only untyped rows with a readable file and a cached pre-read are fingerprinted here;
            // no text is extracted in this loop, so rows without a pre-read are skipped.
            if (row.TemplateId == null && TextExtractor.CanRead(row.FileName)
                && preReads.Load(storage.ItemPath(row.BulkIntakeId, row.Id)) is { } pre)
            {
                var (keys, head) = LearnedLayouts.Fingerprint(pre.Extracted.Text, pre.Extracted.Boxes, null);
                // The same bar as a read guess: a match of 60 or more counts as claimed, 59 does
                // not.
                if (LearnedLayouts.Match(ids, words, keys, head) >= LowConfidence) exposed.Add(row.Id);
            }
        }
        // At most 500 rows are sent back, in scan order, even when more match among the up to 3000
        // scanned.
        return await bulk.RereadQuarantinedAsync(exposed.Take(500).ToList(), ct);
    }
}
