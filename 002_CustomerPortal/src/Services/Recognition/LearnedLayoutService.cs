using System.Globalization;
using System.Security.Claims;
using System.Text.Json;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Recognition;

/// The recognition service's memory — “show me once, and we remember” by
/// anchors: each template learns a few rules (the value is the nearest box
/// right of / below where its label stands), and every later document
/// carrying those anchors is read the same way. These rules are LEARNED;
/// the built-in document type detection stays as it is, so a learned
/// template only ADDS to it: re-reading, block reading and extraction per
/// type.
///
/// The whole learning loop lives here (match → read → teach → retype →
/// delete).
public partial class LearnedLayoutService
{
    private AppDbContext db;
    private AuditLog audit;
    private TimeProvider clock;
    private RecognitionQueue queue;
    private RecognitionSignal signal;

    public LearnedLayoutService(AppDbContext db, AuditLog audit, TimeProvider clock, RecognitionQueue queue, RecognitionSignal signal) {
        this.db = db;
        this.audit = audit;
        this.clock = clock;
        this.queue = queue;
        this.signal = signal;
    }

    /// The best learned layout whose anchors match this document, with what
    /// its rules read from the page boxes; null when no template reaches the
    /// threshold (see Best).
    public async Task<LearnedMatch?> MatchAsync(ExtractedText extracted, DocumentContext context, CancellationToken ct = default) {
        // Loaded untracked: matching only reads templates, so nothing here is saved by a later
        // SaveChanges.
        var templates = await db.RecognitionTemplates.AsNoTracking().ToListAsync(ct);
        if (templates.Count == 0) {
            return null;
        }
        (var ids, var header) = LearnedLayouts.Fingerprint(extracted.Text, extracted.Boxes, context.KvkNumber);
        var labels = LayoutVariants.Labels(extracted.Text);
        var candidate = Best(templates, ids, header, labels);
        if (candidate == null) {
            return null;
        }
        (var template, _) = candidate.Value;
        var fields = LearnedLayouts.ParseJson<TemplateField>(template.FieldsJson);
        var blocks = LearnedLayouts.ParseJson<TemplateBlock>(template.BlocksJson);
        // Without page boxes no rule can be placed, so the match still counts but reads no facts,
        // year or blocks.
        var read = extracted.Boxes is { Count: > 0 } ? LearnedLayouts.Read(fields, extracted.Boxes, blocks) : new LearnedRead(new Dictionary<string, string>(), null, []);
        return new LearnedMatch(template, candidate.Value.Score, read);
    }

    /// Which learned layout agrees with a set of anchors, and how well: the
    /// highest score of at least 60, then templates with at least three
    /// labels, with the most examples breaking ties. ID layouts never take
    /// part. Pure, so every caller picks the SAME template MatchAsync would.
    public static (RecognitionTemplate Template, int Score)? Best(IEnumerable<RecognitionTemplate> templates, List<string> ids, List<string> header, IReadOnlyList<string>? labels = null) =>
        templates
            .Where(t => !IdLayouts.IsIdLayout(LearnedLayouts.ParseJson<string>(t.IdsJson)))
            .Select(t => (t, labels: LearnedLayouts.ParseJson<string>(t.LabelsJson)))
            .Select(t => (t.t, t.labels.Count, score: LayoutVariants.Match(LearnedLayouts.ParseJson<string>(t.t.IdsJson), LearnedLayouts.ParseJson<string>(t.t.HeaderWordsJson), t.labels, ids, header, labels ?? [])))
            .Where(t => t.score >= 60)
            .OrderByDescending(t => t.score)
            .ThenByDescending(t => t.Count >= 3)
            .ThenByDescending(t => t.t.Examples)
            .Select(t => ((RecognitionTemplate, int)?)(t.t, t.score))
            .FirstOrDefault();

    /// A document with a learned layout was read with it: count the reuse.
    /// One statement, not a load-and-save round trip, so a row tracked
    /// elsewhere cannot fail it with a concurrency error.
    public async Task UsedAsync(Guid templateId, CancellationToken ct = default) =>
        await db.RecognitionTemplates
            .Where(t => t.Id == templateId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(t => t.TimesUsed, t => t.TimesUsed + 1)
                .SetProperty(t => t.LastUsedAt, clock.GetUtcNow()), ct);

    /// What was just taught applies to the sender's other documents too: those already on this
    /// template, and those whose kept text carries its anchors, go back in the queue (at most
    /// 500, the taught one aside) and are read with the new rules.
    private async Task RereadSameSenderAsync(RecognitionTemplate template, Guid taughtId, CancellationToken ct) {
        var rows = await db.DocumentRecognitions
            .Where(r => r.Id != taughtId && r.Status != RecognitionStatus.Reading && r.Status != RecognitionStatus.Waiting
                && (r.TemplateId == template.Id || r.Text != null))
            .OrderByDescending(r => r.FinishedAt).Take(3000).ToListAsync(ct);
        var same = rows.Where(r => r.TemplateId == template.Id
            || LearnedLayouts.Fingerprint(r.Text!) is var (ids, header) && Best([template], ids, header, LayoutVariants.Labels(r.Text!)) is not null)
            .Take(500).ToList();
        if (same.Count == 0) {
            return;
        }
        same.ForEach(queue.Requeue);
        await db.SaveChangesAsync(ct);
        signal.Wake();
    }

    /// Teaching by pointing: marks the value BY WORDS — exactly the words you
    /// selected, however they wrap — and the label those words stand next to,
    /// learns a rule by their positions (LearnedLayouts.Learn), applies it
    /// now, and adds it to the template. The template is this document's
    /// when it already had one; otherwise the template whose anchors match,
    /// otherwise a new one (TemplateForAsync).
    public async Task<(TaughtResult? Result, string? Problem)> TeachAsync(DocumentRecognition job, ExtractedText extracted, Guid? customerId, string fieldKey, int pageNumber, IReadOnlyList<int> valueWords, IReadOnlyList<int> labelWords, string byName, CancellationToken ct = default) {
        var field = LearnedLayouts.Field(fieldKey);
        var page = extracted.Boxes?.FirstOrDefault(p => p.Number == pageNumber);
        // An unknown field key, a page number absent from the boxes, or an empty selection all
        // give the same "nothing" problem.
        if (field == null || page == null || valueWords.Count == 0) {
            return (null, "nothing");
        }
        var selected = LearnedLayouts.SelectedText(page, valueWords);
        var value = LearnedLayouts.ValueOf(field, selected);
        // A selection that does not parse as the field's kind is refused with that kind as the
        // problem, before any template is touched.
        if (value == null) {
            return (null, field.Kind);
        }
        var rule = LearnedLayouts.Learn(field.Key, page, valueWords, labelWords);
        // The fact is set before the template is chosen, so a new template named from the issuer
        // fact already sees this value.
        SetFact(job, field.Key, value);
        var template = await TemplateForAsync(job, extracted, customerId, byName, ct);
        // Replaces any earlier rule for the same key, so each template keeps at most one rule per
        // field.
        var fields = LearnedLayouts.ParseJson<TemplateField>(template.FieldsJson).Where(f => f.Key != rule.Key).Append(rule).ToList();
        template.FieldsJson = JsonSerializer.Serialize(fields);
        job.TemplateId = template.Id;
        audit.Add("recognition.taught", job.CustomerId, "DocumentRecognition", job.Id.ToString(), new { file = job.FileName, field = field.Key, anchor = rule.Anchor, where = rule.Where, template = template.Name, examples = template.Examples });
        // Saved first so the re-read of same-sender documents sees the new rule and the new
        // template row.
        await db.SaveChangesAsync(ct);
        await RereadSameSenderAsync(template, job.Id, ct);
        return (new TaughtResult(field.Key, value, template), null);
    }

    /// A whole guided pass: every answered box taught in one go — boxes shown
    /// from the same text layout can't be taught one at a time, because
    /// teaching one re-reads the document and the rest move. Each answer is
    /// absent, a drawn region, typed by hand, or words selected beside a
    /// label; a value that doesn't read as its field comes back as wrong.
    /// Typed answers set the fact but teach no rule.
    public async Task<(int Taught, int Absent, IReadOnlyList<string> Wrong, RecognitionTemplate? Template, int Typed)> TeachManyAsync(DocumentRecognition job, ExtractedText extracted, Guid? customerId, IReadOnlyList<GuideAnswer> answers, string byName, CancellationToken ct = default) {
        var wrong = new List<string>();
        var rules = new List<TemplateField>();
        var typed = new List<string>();
        foreach (var answer in answers) {
            // ID field keys are skipped here on purpose; they belong to ID layouts and go through
            // TeachIdAsync.
            var field = IdLayouts.Field(answer.Key) == null ? LearnedLayouts.Fields.FirstOrDefault(f => f.Key == answer.Key) : null;
            if (field == null) {
                continue;
            }
            // An absent answer still becomes a rule, so later documents learn the field is missing
            // rather than leaving it unset.
            if (answer.State == "absent") {
                rules.Add(TeachGuide.AbsentRule(field.Key));
                continue;
            }
            if (answer.State is "region" or "typed") {
                var value = TeachBox.Value(field, answer.Text);
                var rule = answer.State == "region" ? TeachBox.Rule(field.Key, answer.Page, answer.Box) : null;
                // A drawn region whose box gives no rule counts as wrong even when the typed text
                // would parse.
                if (value == null || (answer.State == "region" && rule == null)) {
                    wrong.Add(field.Key);
                    continue;
                }
                if (rule != null) {
                    rules.Add(rule);
                } else {
                    typed.Add(field.Key);
                }
                SetFact(job, field.Key, value);
                continue;
            }
            var page = extracted.Boxes?.FirstOrDefault(p => p.Number == answer.Page);
            // Answers in any other state, or pointing at a page with no boxes, are silently
            // dropped and reported in no list.
            if (answer.State != "taught" || page == null) {
                continue;
            }
            var v = LearnedLayouts.ValueOf(field, LearnedLayouts.SelectedText(page, answer.Words));
            if (v == null) {
                wrong.Add(field.Key);
                continue;
            }
            rules.Add(LearnedLayouts.Learn(field.Key, page, answer.Words, answer.Label));
            SetFact(job, field.Key, v);
        }
        foreach (var t in typed) {
            audit.Add("recognition.taught", job.CustomerId, "DocumentRecognition", job.Id.ToString(), new { file = job.FileName, field = t, anchor = "typed", typed = true, byHand = true });
        }
        // With only typed answers there is no template to touch, but the facts they set still need
        // saving.
        if (rules.Count == 0) {
            if (typed.Count > 0) {
                await db.SaveChangesAsync(ct);
            }
            return (0, 0, wrong, null, typed.Count);
        }
        var template = await TemplateForAsync(job, extracted, customerId, byName, ct);
        var keys = rules.Select(r => r.Key).ToHashSet(StringComparer.Ordinal);
        // All new rules replace their keys at once, so two answers for one field keep only the
        // later one.
        template.FieldsJson = JsonSerializer.Serialize(LearnedLayouts.ParseJson<TemplateField>(template.FieldsJson).Where(f => !keys.Contains(f.Key)).Concat(rules).ToList());
        job.TemplateId = template.Id;
        foreach (var rule in rules) {
            audit.Add("recognition.taught", job.CustomerId, "DocumentRecognition", job.Id.ToString(), new { file = job.FileName, field = rule.Key, anchor = rule.Anchor, where = rule.Where, template = template.Name, examples = template.Examples, batch = true });
        }
        await db.SaveChangesAsync(ct);
        // All answers taught, so every same-sender import can be read now.
        await RereadSameSenderAsync(template, job.Id, ct);
        // Taught counts region and word rules; absent rules are counted apart, and typed answers
        // appear only in the last number.
        return (rules.Count(r => r.Where != "absent"), rules.Count(r => r.Where == "absent"), wrong, template, typed.Count);
    }

    /// Teach one repeating block and read the document again with it. Returns
    /// how many rows it read and the block as taught, or a problem code:
    /// template (the document has no usable learned layout or no boxes) or
    /// the one RepeatingBlocks reports.
    public async Task<(int Rows, TemplateBlock? Block, string? Problem)> RepeatAsync(DocumentRecognition job, ExtractedText extracted, string kind, bool more, string byName, CancellationToken ct = default) {
        var used = job.TemplateId;
        var template = used == null ? null : await db.RecognitionTemplates.SingleOrDefaultAsync(t => t.Id == used, ct);
        // Blocks are only taught onto the document's own non-ID template; without page boxes there
        // is nothing to read rows from.
        if (template == null || IdLayouts.IsIdLayout(LearnedLayouts.ParseJson<string>(template.IdsJson)) || extracted.Boxes is not { Count: > 0 } boxes) {
            return (0, null, "template");
        }
        (var block, var problem) = RepeatingBlocks.Apply(template, kind, more, boxes);
        if (problem != null) {
            return (0, null, problem);
        }
        var now = clock.GetUtcNow();
        template.UpdatedAt = now;
        template.TrainedAt = now;
        template.UpdatedByName = byName;
        // The whole template is read again, not only the new block, so facts from earlier rules
        // are refreshed too.
        var read = LearnedLayouts.Read(LearnedLayouts.ParseJson<TemplateField>(template.FieldsJson), boxes, LearnedLayouts.ParseJson<TemplateBlock>(template.BlocksJson));
        foreach ((var key, var value) in read.Facts) {
            SetFact(job, key, value);
        }
        // Account details read from the blocks are stored as facts too.
        SetAccountFacts(job, read.Blocks);
        // Rows counts every block of this kind on the document, not only ones from the block just
        // taught.
        var rows = block == null ? 0 : read.Blocks.Count(b => b.Kind == kind);
        audit.Add("recognition.taught", job.CustomerId, "DocumentRecognition", job.Id.ToString(), new { file = job.FileName, kind, more, anchor = block?.Anchor, fields = block?.Fields.Select(f => f.Key).ToList(), rows, template = template.Name });
        await db.SaveChangesAsync(ct);
        await RereadSameSenderAsync(template, job.Id, ct);
        return (rows, block, null);
    }

    /// Teaching an ID document field by pointing at its words. The rule goes
    /// to the ID layout of the document's kind and issuing country; without
    /// both the problem is "country".
    public async Task<(string? Field, RecognitionTemplate? Template, string? Problem)> TeachIdAsync(DocumentRecognition job, ExtractedText extracted, string fieldKey, int pageNumber, IReadOnlyList<int> valueWords, IReadOnlyList<int> labelWords, string byName, CancellationToken ct = default, string? kind = null, string? country = null) {
        var field = IdLayouts.Field(fieldKey);
        var page = extracted.Boxes?.FirstOrDefault(p => p.Number == pageNumber);
        if (field == null || page == null || valueWords.Count == 0) {
            return (null, null, "nothing");
        }
        (var idKind, var idCountry, var document) = await IdDocumentAsync(job, kind, country, ct);
        if (idKind == null || idCountry == null) {
            return (null, null, "country");
        }
        var selected = LearnedLayouts.SelectedText(page, valueWords);
        // ID values are parsed from the selected words joined by single spaces, whatever their
        // wrapping.
        var value = IdLayouts.ValueOf(field.Kind, string.Join(" ", selected));
        if (value == null) {
            return (null, null, field.Kind);
        }
        return await SaveIdRuleAsync(job, idKind, idCountry, document, field, IdLayouts.Learn(field.Key, page, valueWords, labelWords), value, byName, ct);
    }

    /// Teaching an ID document field by drawing a region around it, with the
    /// value as the person read it.
    public async Task<(string? Field, RecognitionTemplate? Template, string? Problem)> TeachIdRegionAsync(DocumentRecognition job, string fieldKey, int pageNumber, double x, double y, double w, double h, string valueText, string byName, CancellationToken ct = default, string? kind = null, string? country = null) {
        var field = IdLayouts.Field(fieldKey);
        var rule = IdLayouts.Region(fieldKey, pageNumber, x, y, w, h);
        if (field == null || rule == null || string.IsNullOrWhiteSpace(valueText)) {
            return (null, null, "nothing");
        }
        (var idKind, var idCountry, var document) = await IdDocumentAsync(job, kind, country, ct);
        if (idKind == null || idCountry == null) {
            return (null, null, "country");
        }
        // Hand-typed text is cut to 200 characters before parsing.
        var value = IdLayouts.ValueOf(field.Kind, valueText.Length > 200 ? valueText.Substring(0, 200) : valueText);
        if (value == null) {
            return (null, null, field.Kind);
        }
        // The rule records how many words the typed value has, at least one, so an empty split
        // never gives zero.
        return await SaveIdRuleAsync(job, idKind, idCountry, document, field, rule with { Words = Math.Max(1, valueText.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length) }, value, byName, ct);
    }

    /// The ID document stored for this upload, with its kind and issuing
    /// country. A kind or a three-letter country given by the person fills
    /// in what the stored document doesn't know yet.
    private async Task<(string? Kind, string? Country, WwftIdDocument? Document)> IdDocumentAsync(DocumentRecognition job, string? kind, string? country, CancellationToken ct) {
        var uploadId = job.UploadId;
        // When an upload has several ID documents, the most recently created one is used.
        var document = await db.WwftIdDocuments.Where(d => d.UploadId == uploadId).OrderByDescending(d => d.CreatedAt).FirstOrDefaultAsync(ct);
        // "other" is treated like an unknown kind and never chosen or stored.
        var knownKind = kind != null && IdLayouts.Kinds.Contains(kind) && kind != "other" ? kind : null;
        var code = country?.Trim().ToUpperInvariant();
        // A country is only accepted as exactly three letters A to Z after trimming and
        // upper-casing; anything else is dropped.
        var knownCountry = code == null || code.Length != 3 || !code.All(c => c >= 'A' && c <= 'Z') ? null : code;
        if (document == null) {
            return (knownKind, knownCountry, null);
        }
        // The person's kind and country only fill gaps; a known value on the stored document is
        // never overwritten.
        if (string.IsNullOrEmpty(document.DocumentKind) || document.DocumentKind == "other") {
            if (knownKind != null) {
                document.DocumentKind = knownKind;
            }
        }
        if (string.IsNullOrEmpty(document.IssuingCountry) && knownCountry != null) {
            document.IssuingCountry = knownCountry;
        }
        // The values returned are the stored document's after filling, so a stored kind wins over
        // the one given.
        return (string.IsNullOrEmpty(document.DocumentKind) || document.DocumentKind == "other" ? null : document.DocumentKind,
            string.IsNullOrEmpty(document.IssuingCountry) ? null : document.IssuingCountry,
            document);
    }

    /// Adds an ID rule to the layout for this kind and country (created when
    /// missing) and, for an ID document still open, applies the value now.
    private async Task<(string? Field, RecognitionTemplate? Template, string? Problem)> SaveIdRuleAsync(DocumentRecognition job, string kind, string country, WwftIdDocument? document, TeachField field, TemplateField rule, string value, string byName, CancellationToken ct) {
        var key = IdLayouts.Key(kind, country);
        // All ID templates are loaded and IdLayouts.For picks the one for this kind and country.
        var idTemplates = await db.RecognitionTemplates.Where(t => t.DocumentType == "id-document").ToListAsync(ct);
        var template = IdLayouts.For(idTemplates, kind, country);
        var now = clock.GetUtcNow();
        if (template == null) {
            template = new RecognitionTemplate {
                Id = Guid.NewGuid(),
                Name = RecognitionWorker.Cut(kind + " " + country.ToUpperInvariant(), 200),
                DocumentType = "id-document",
                IdsJson = JsonSerializer.Serialize(new[] { key }),
                CreatedAt = now,
            };
            db.RecognitionTemplates.Add(template);
            audit.Add("recognition.template_created", job.CustomerId, "RecognitionTemplate", template.Id.ToString(), new { name = template.Name, type = template.DocumentType });
        }
        // Existing rules are passed through IdLayouts.Scrub before the new rule replaces any rule
        // of the same key.
        var fields = LearnedLayouts.ParseJson<TemplateField>(template.FieldsJson).Select(IdLayouts.Scrub).Where(f => f.Key != rule.Key).Append(rule).ToList();
        template.FieldsJson = JsonSerializer.Serialize(fields);
        // ID layouts keep no header words; they are found by kind and country key instead.
        template.HeaderWordsJson = null;
        var examples = LearnedLayouts.ParseJson<Guid>(template.ExamplesJson);
        if (!examples.Contains(job.Id)) {
            examples.Add(job.Id);
            // Only the last 200 example ids are kept, while Examples records the full count before
            // that cut.
            template.ExamplesJson = JsonSerializer.Serialize(examples.TakeLast(200).ToList());
            template.Examples = examples.Count;
        }
        template.UpdatedAt = now;
        template.UpdatedByName = byName;
        // The value is applied at once only while the ID document is in its default status.
        if (document != null && document.Status == default) {
            if (IdLayouts.Apply(document, new Dictionary<string, string> { [field.Key] = value }, (document.FailedChecks ?? "").Split(',')).Count > 0) {
                // Learned fields are recorded as "region:" plus the key without duplicates, cut to
                // 200 characters.
                var learned = (document.LearnedFields ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Append("region:" + field.Key).Distinct();
                document.LearnedFields = RecognitionWorker.Cut(string.Join(",", learned), 200);
            }
        }
        audit.Add("recognition.taught", job.CustomerId, "DocumentRecognition", job.Id.ToString(), new { file = job.FileName, field = field.Key, anchor = rule.Anchor, where = rule.Where, template = template.Name, examples = template.Examples });
        await db.SaveChangesAsync(ct);
        return (field.Key, template, null);
    }

    /// Teaching a document's type: the template learns the type, the
    /// document is detected again as that type and read with the template's
    /// rules.
    public async Task<RecognitionTemplate> SetTypeAsync(DocumentRecognition job, ExtractedText extracted, Guid? customerId, string type, DocumentContext context, string byName, CancellationToken ct = default) {
        var before = job.DocumentType;
        var template = await TemplateForAsync(job, extracted, customerId, byName, ct);
        template.DocumentType = type;
        // The given type is passed as a hint, so detection reports facts and reasons for that
        // type.
        var detected = DocumentTypes.Detect(extracted.Text, job.FileName, clock.GetUtcNow().Year, context, extracted.Layout, type);
        var facts = detected.Facts.ToList();
        var read = extracted.Boxes is { Count: > 0 } boxes
            ? LearnedLayouts.Read(LearnedLayouts.ParseJson<TemplateField>(template.FieldsJson), boxes, LearnedLayouts.ParseJson<TemplateBlock>(template.BlocksJson))
            : new LearnedRead(new Dictionary<string, string>(), null, []);
        job.DocumentType = type;
        // A taught type is stored with a fixed confidence of 95.
        job.TypeConfidence = 95;
        job.TypeReasonsJson = RecognitionWorker.Cut(JsonSerializer.Serialize(detected.Reasons), 1000);
        job.FactsJson = facts.Count == 0 ? null : RecognitionWorker.Cut(JsonSerializer.Serialize(facts), 8000);
        // A year read by the template's rules wins over the detected one, and the earlier year
        // stays if neither finds one.
        job.DetectedYear = read.Year ?? detected.Year ?? job.DetectedYear;
        job.DetectedPeriod = read.Year is { } year ? year.ToString(CultureInfo.InvariantCulture) : detected.Period ?? job.DetectedPeriod;
        foreach ((var key, var value) in read.Facts) {
            SetFact(job, key, value);
        }
        SetAccountFacts(job, read.Blocks);
        job.TemplateId = template.Id;
        // Teaching a type makes an unrecognised document done; other statuses are left as they
        // are.
        if (job.Status == RecognitionStatus.NotRecognised) {
            job.Status = RecognitionStatus.Done;
            job.ReasonCode = null;
        }
        audit.Add("recognition.type_taught", job.CustomerId, "DocumentRecognition", job.Id.ToString(), new { file = job.FileName, before, type, template = template.Name, examples = template.Examples });
        await db.SaveChangesAsync(ct);
        await RereadSameSenderAsync(template, job.Id, ct);
        return template;
    }

    /// The person confirms the document is of no known type. A tracked,
    /// finished document is queued again.
    public async Task ConfirmOtherAsync(DocumentRecognition job, CancellationToken ct = default) {
        var before = job.DocumentType;
        job.DocumentType = "other";
        job.TypeConfidence = 95;
        job.TypeReasonsJson = JsonSerializer.Serialize(new[] { "@other-confirmed" });
        if (job.Status == RecognitionStatus.NotRecognised) {
            job.Status = RecognitionStatus.Done;
            job.ReasonCode = null;
        }
        audit.Add("recognition.type_taught", job.CustomerId, "DocumentRecognition", job.Id.ToString(), new { file = job.FileName, before, type = "other", template = (string?)null, examples = 0 });
        // Only a tracked job is requeued and the worker woken; a detached job just gets its fields
        // changed.
        var tracked = db.Entry(job).State != EntityState.Detached;
        if (tracked && job.Status == RecognitionStatus.Done) {
            queue.Requeue(job);
        }
        await db.SaveChangesAsync(ct);
        if (tracked) {
            signal.Wake();
        }
    }

    /// Teaching an upload's category: identical copies of the file are queued
    /// again, and the document's template learns the category so later
    /// documents with the same layout get it too.
    public async Task<RecognitionTemplate?> LearnCategoryAsync(Guid uploadId, string category, string byName, CancellationToken ct = default) {
        var job = await db.DocumentRecognitions.SingleOrDefaultAsync(r => r.UploadId == uploadId, ct);
        // Sensitive documents and those still in progress learn no category.
        if (job == null || job.Sensitive || job.Status is not (RecognitionStatus.Done or RecognitionStatus.NotRecognised)) {
            return null;
        }
        var hash = job.ContentSha256;
        if (hash != null) {
            var copies = await db.DocumentRecognitions.Join(db.Uploads, r => r.UploadId, u => u.Id, (r, u) => new { r, u })
                .Where(x => x.r.ContentSha256 == hash && x.r.Id != job.Id && !x.u.CategoryManual && !x.r.Sensitive
                    && (x.r.Status == RecognitionStatus.Done || x.r.Status == RecognitionStatus.NotRecognised))
                .Select(x => x.r)
                .Take(100)
                .ToListAsync(ct);
            foreach (var copy in copies) {
                queue.Requeue(copy);
            }
            if (copies.Count > 0) {
                await db.SaveChangesAsync(ct);
                signal.Wake();
            }
        }
        RecognitionTemplate? template;
        var text = job.Text;
        if (text is { Length: > 0 }) {
            (var ids, var header) = LearnedLayouts.Fingerprint(text, null, null);
            // Without a template and with too few anchors, a new template could never be matched
            // again, so none is made.
            if (job.TemplateId == null && ids.Count == 0 && header.Count < 3) {
                return null;
            }
            // Rebuilds the extracted text from the stored text only, with no page boxes, so
            // positions are not learned here.
            template = await TemplateForAsync(job, new ExtractedText(text, job.Method ?? "text", job.Pages ?? 1, false, null, false, null, null), job.CustomerId, byName ?? "", ct);
        } else {
            // With no stored text only the existing template can learn the category.
            template = job.TemplateId is { } used ? await db.RecognitionTemplates.SingleOrDefaultAsync(t => t.Id == used, ct) : null;
            if (template == null) {
                return null;
            }
        }
        var before = template.Category;
        template.Category = category;
        template.UpdatedAt = clock.GetUtcNow();
        job.TemplateId = template.Id;
        audit.Add("recognition.category_taught", job.CustomerId, "RecognitionTemplate", template.Id.ToString(), new { file = job.FileName, before, type = category, template = template.Name, examples = template.Examples }, null, byName);
        await db.SaveChangesAsync(ct);
        await RereadSameSenderAsync(template, job.Id, ct);
        return template;
    }

    /// The category a person set by hand on another upload of the same file,
    /// the most recently completed first.
    public async Task<string?> ManualCategoryForHashAsync(string sha256, Guid uploadId, CancellationToken ct = default) {
        if (string.IsNullOrEmpty(sha256)) {
            return null;
        }
        return await db.DocumentRecognitions.AsNoTracking()
            .Join(db.Uploads.AsNoTracking(), r => r.UploadId, u => u.Id, (r, u) => new { r, u })
            .Where(x => x.r.ContentSha256 == sha256 && x.u.Id != uploadId && x.u.CategoryManual && x.u.Category != null)
            .OrderByDescending(x => x.u.CompletedAt)
            .Select(x => x.u.Category)
            .FirstOrDefaultAsync(ct);
    }

    /// Deletes a learned template; documents read with it keep their facts
    /// but no longer point at it.
    public async Task<bool> DeleteAsync(Guid id, CancellationToken ct = default) {
        var template = await db.RecognitionTemplates.SingleOrDefaultAsync(t => t.Id == id, ct);
        if (template == null) {
            return false;
        }
        // The template is only marked for removal here, while the pointer update below runs
        // against the database at once.
        db.RecognitionTemplates.Remove(template);
        await db.DocumentRecognitions
            .Where(r => r.TemplateId == id)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.TemplateId, (Guid?)null), ct);
        audit.Add("recognition.template_deleted", null, "RecognitionTemplate", id.ToString(), new { name = template.Name, type = template.DocumentType, examples = template.Examples });
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// The template a lesson goes to: the document's own, otherwise the best
    /// matching one, otherwise a new one. The document is added as an example
    /// once, which narrows the header words and widens the anchors.
    private async Task<RecognitionTemplate> TemplateForAsync(DocumentRecognition job, ExtractedText extracted, Guid? customerId, string byName, CancellationToken ct) {
        // The customer's KvK number, when known, is part of the fingerprint.
        var kvk = customerId is { } cid
            ? await db.Customers.AsNoTracking().Where(c => c.Id == cid).Select(c => c.Profile == null ? null : c.Profile.KvkNumber).SingleOrDefaultAsync(ct)
            : null;
        (var ids, var header) = LearnedLayouts.Fingerprint(extracted.Text, extracted.Boxes, kvk);
        RecognitionTemplate? template = null;
        if (job.TemplateId is { } used) {
            template = await db.RecognitionTemplates.SingleOrDefaultAsync(t => t.Id == used, ct);
        }
        // Reads untracked to score, then loads the winner tracked so the changes below are saved.
        if (template == null && Best(await db.RecognitionTemplates.AsNoTracking().ToListAsync(ct), ids, header, LayoutVariants.Labels(extracted.Text)) is { } found) {
            var foundId = found.Template.Id;
            template = await db.RecognitionTemplates.SingleAsync(t => t.Id == foundId, ct);
        }
        var now = clock.GetUtcNow();
        if (template == null) {
            template = new RecognitionTemplate {
                Id = Guid.NewGuid(),
                Name = NameOf(job, header),
                DocumentType = job.DocumentType != null && job.DocumentType != "other" ? job.DocumentType : null,
                CreatedAt = now,
            };
            db.RecognitionTemplates.Add(template);
            audit.Add("recognition.template_created", job.CustomerId, "RecognitionTemplate", template.Id.ToString(), new { name = template.Name, type = template.DocumentType, file = job.FileName });
        }
        var examples = LearnedLayouts.ParseJson<Guid>(template.ExamplesJson);
        // A document counts once as an example; teaching it again leaves the anchors and header
        // words as they were.
        if (!examples.Contains(job.Id)) {
            var known = LearnedLayouts.ParseJson<string>(template.HeaderWordsJson);
            var shared = known.Intersect(header).ToList();
            // The first example sets the header words; later ones keep only shared words, but only
            // if at least three remain, else the old set stays.
            template.HeaderWordsJson = JsonSerializer.Serialize(examples.Count == 0 ? header : shared.Count >= 3 ? shared : known);
            // Anchors are only added, capped at 30; variant templates add only the ids
            // LayoutVariants.SafeIds keeps.
            template.IdsJson = JsonSerializer.Serialize(LearnedLayouts.ParseJson<string>(template.IdsJson).Union(template.Variant == null ? ids : LayoutVariants.SafeIds(ids)).Take(30).ToList());
            if (template.LabelsJson != null) {
                // Words from this document's fact values are removed from the new labels, so
                // personal values do not become anchors.
                var personal = LayoutVariants.PersonalWords(LearnedLayouts.ParseJson<DocumentFact>(job.FactsJson).Select(f => f.Value));
                template.LabelsJson = JsonSerializer.Serialize(LayoutVariants.Merge(LearnedLayouts.ParseJson<string>(template.LabelsJson), LayoutVariants.WithoutPersonal(LayoutVariants.Labels(extracted.Text), personal), false));
            }
            examples.Add(job.Id);
            template.ExamplesJson = JsonSerializer.Serialize(examples.TakeLast(200).ToList());
            template.Examples = examples.Count;
        }
        template.UpdatedAt = now;
        template.TrainedAt = now;
        template.UpdatedByName = byName;
        return template;
    }

    private static string NameOf(DocumentRecognition job, List<string> header) {
        var issuer = TaxFacts(job.FactsJson).GetValueOrDefault("issuer");
        // Named after the issuer fact, else the first four header words, else the file name, cut
        // to 200 characters.
        return RecognitionWorker.Cut(!string.IsNullOrWhiteSpace(issuer) ? issuer : header.Count > 0 ? string.Join(" ", header.Take(4)) : job.FileName, 200);
    }

    private static Dictionary<string, string> TaxFacts(string? json) => CustomerPortal.Services.Tax.TaxOverviewService.ReadFacts(json);

    /// The one way a value enters this document's facts: a year sets the
    /// detected year and period; any other key replaces its earlier value.
    public static void SetFact(DocumentRecognition job, string key, string value) {
        if (key == "year") {
            // A year value that does not parse as an integer throws here; callers must pass a
            // validated year.
            job.DetectedYear = int.Parse(value, CultureInfo.InvariantCulture);
            job.DetectedPeriod = value;
            return;
        }
        var facts = LearnedLayouts.ParseJson<DocumentFact>(job.FactsJson);
        Merge(facts, key, value, job.DetectedYear);
        // Facts are cut to 8000 characters of JSON after every change.
        job.FactsJson = RecognitionWorker.Cut(JsonSerializer.Serialize(facts), 8000);
    }

    /// Account details read from repeating blocks, merged into the facts.
    public static void SetAccountFacts(DocumentRecognition job, IReadOnlyList<BlockRead> blocks) {
        var found = AccountFacts.FromBlocks(blocks, job.DetectedYear);
        if (found.Count == 0) {
            return;
        }
        var facts = LearnedLayouts.ParseJson<DocumentFact>(job.FactsJson);
        AccountFacts.MergeInto(facts, found);
        job.FactsJson = RecognitionWorker.Cut(JsonSerializer.Serialize(facts), 8000);
    }

    public static void Merge(List<DocumentFact> facts, string key, string value, int? year) {
        // Setting a key also removes its "-not-found" marker, so a found value replaces an earlier
        // miss.
        facts.RemoveAll(f => f.Key == key || f.Key == key + "-not-found");
        // The newest fact goes first.
        facts.Insert(0, new DocumentFact(key, value));
        // A 1 January balance is also kept per account and year.
        if (key == "balance-jan1" && year is { } label) {
            // Spaces are removed from the IBAN before the per-account key is built with the year.
            var box3 = BankBalanceFacts.Key(facts.FirstOrDefault(f => f.Key == "iban")?.Value.Replace(" ", ""), label);
            facts.RemoveAll(f => f.Key == box3 || f.Key == box3 + "-label");
            // The per-account copy sits right after the main balance fact.
            facts.Insert(1, new DocumentFact(box3, value));
        }
    }
}
