using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Recognition;

/// <summary>
/// Reads and pairs a document. Text comes off it from the embedded layer, or from OCR where
/// the file is a scan. A type the machinery knows becomes recognised at once. A type it does
/// not know, but which the document itself confirms, is reported through
/// <see cref="DocumentTypeResult.ConfirmedOther"/>.
///
/// The company's own names are an input. <see cref="ContextAsync"/> reads the customer and
/// its profile once per document. When the text names this company, that hint is used.
/// </summary>
public class RecognitionAnalyzer(
    AppDbContext db, TextExtractor extractor, TimeProvider clock,
    LearnedLayoutService layouts, IOcrEngine ocr)
{
    private AppDbContext db = db;
    private TextExtractor extractor = extractor;
    private TimeProvider clock = clock;
    private LearnedLayoutService layouts = layouts;
    private IOcrEngine ocr = ocr;

    /// <summary>Reads the document and every open request. It extracts the file's text and
    /// analyses it. It then fills a learned template's box fields from the file through
    /// <see cref="WithBoxesAsync"/>.</summary>
    public async Task<RecognitionAnalysis> AnalyseAsync(
        string fileName, byte[] content, Guid? customerId = null, Guid? uploadId = null, CancellationToken ct = default)
    {
        RecognitionAnalysis analysis = await AnalyseExtractedAsync(
            fileName, await extractor.ExtractAsync(fileName, content, ct),
            customerId, uploadId, ct);
        return await WithBoxesAsync(analysis, fileName, content, ct);
    }

    /// <summary>Fills a learned template's box fields from the file itself. What the file
    /// answers becomes part of the reading: a year box carries the year, and any other box
    /// adds a fact beside the template's own. Sensitive documents are left as they are.</summary>
    public async Task<RecognitionAnalysis> WithBoxesAsync(
        RecognitionAnalysis analysis, string fileName, byte[] content, CancellationToken ct)
    {
        LearnedMatch? learned = analysis.Learned;
        // A sensitive type keeps its reading untouched, and so does a reading without a learned
        // template, since there are no box fields to read.
        if (learned is null || analysis.Type.Sensitive)
        {
            return analysis;
        }
        List<TemplateField> fields = LearnedLayouts.ParseJson<TemplateField>(learned.Template.FieldsJson);
        // OCR runs only when at least one field is a box; otherwise the empty result sends the
        // analysis back unchanged.
        Dictionary<string, string> boxed = fields.Any(TeachBox.IsBox)
            ? await TeachBox.ReadRulesAsync(
                ocr, content, fileName, fields, analysis.Extracted.Boxes, ct)
            : [];
        if (boxed.Count == 0)
        {
            return analysis;
        }
        Dictionary<string, string> facts = new(learned.Read.Facts, StringComparer.Ordinal);
        int? year = learned.Read.Year;
        foreach (KeyValuePair<string, string> box in boxed)
        {
            (string key, string value) = box;
            if (key == "year")
            {
                // The value comes from a "year" box and is parsed with the invariant culture, so a
                // box that reads anything but plain digits throws here rather than being skipped.
                year = int.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                facts[key] = value;
            }
        }
        // The keys are the learned keys plus every boxed key, so "year" counts as a key even
        // though it lands in Year and not in the facts.
        LearnedRead read = new(facts, year, learned.Read.Keys.Union(boxed.Keys).ToList())
        {
            Blocks = learned.Read.Blocks
        };
        LearnedMatch next = learned with { Read = read };
        // Type is rebuilt from the new reading so the boxed facts and year reach the result the
        // same way the template's own do.
        return analysis with { Type = WithLearned(analysis.Type, next), Learned = next };
    }

    /// <summary>The analysis proper, on text already in hand.</summary>
    public async Task<RecognitionAnalysis> AnalyseExtractedAsync(
        string fileName, ExtractedText extracted, Guid? customerId = null, Guid? uploadId = null,
        CancellationToken ct = default)
    {
        int year = clock.GetUtcNow().Year;
        // Without a customer there are no names to hint with and no candidates, so the classifier
        // below works on an empty set.
        DocumentContext context = customerId is { } c ? await ContextAsync(c, ct) : DocumentContext.None;
        List<ClassifierItem> items = customerId is { } id ? await CandidatesAsync(id, uploadId, ct) : [];
        // Fewer than ten letters counts as no text: the type is "other" with no facts, and no
        // match is attempted. A missing OCR engine makes this a failure rather than an
        // unrecognised file.
        if (TextExtractor.Letters(extracted.Text) < 10)
        {
            DocumentTypeResult none = new(
                "other", 0, 0, Array.Empty<string>(), null, null, Array.Empty<DocumentFact>(), false,
                Array.Empty<(string, int)>());
            return new RecognitionAnalysis(
                extracted, none, new Classification(null, null, Array.Empty<ClassifierCandidate>()), items,
                extracted.OcrUnavailable ? RecognitionStatus.Failed : RecognitionStatus.NotRecognised,
                extracted.OcrUnavailable ? "ocr_unavailable" : "no_text");
        }
        // the knowledge machine: a template that knows this document's layout adds its
        // reading on top of the detection
        LearnedMatch? learned = await layouts.MatchAsync(extracted, context, ct);
        // The template's document type, when there is one, is passed as a hint to detection; the
        // template's facts are merged afterwards.
        DocumentTypeResult type = DocumentTypes.Detect(
            extracted.Text, fileName, year, context, extracted.Layout, learned?.Template.DocumentType);
        if (learned is not null)
        {
            type = WithLearned(type, learned);
        }
        Classification match = DocumentClassifier.Classify(
            extracted.Text, fileName, items, year, type.Known ? type.Type : null);
        (RecognitionStatus status, string? note) = Outcome(extracted, type, match, items.Count);
        return new RecognitionAnalysis(extracted, type, match, items, status, note, learned);
    }

    /// <summary>A learned reading overrules the gut one, fact by fact: a missing fact does
    /// not make a known document an 'other'.</summary>
    public static DocumentTypeResult WithLearned(DocumentTypeResult type, LearnedMatch learned)
    {
        // The learned year wins over the detected one; Period only changes when the template
        // itself read a year.
        int? year = learned.Read.Year ?? type.Year;
        List<DocumentFact> facts = type.Facts.ToList();
        foreach ((string key, string value) in learned.Read.Facts)
        {
            LearnedLayoutService.Merge(facts, key, value, year);
        }
        // the identity, only where the document answers it: it never makes a template
        // known, but it reports it the same way a customer's own name does
        AccountFacts.MergeInto(facts, AccountFacts.FromBlocks(learned.Read.Blocks, year));
        // The "@learned" tag goes in front at most once, so applying WithLearned twice, as
        // WithBoxesAsync does, does not repeat it.
        IReadOnlyList<string> tagged = type.Reasons.Contains("@learned")
            ? type.Reasons : ["@learned", ..type.Reasons];
        return type with
        {
            Facts = facts,
            Year = year,
            Period = learned.Read.Year?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? type.Period,
            Reasons = learned.Read.Keys.Count > 0 || learned.Template.DocumentType is not null
                ? tagged : type.Reasons
        };
    }

    /// <summary>What the analysis means on screen: the machinery's own vocabulary,
    /// translated to words a person reads.</summary>
    public static (RecognitionStatus, string?) Outcome(
        ExtractedText extracted, DocumentTypeResult type, Classification match, int itemCount)
    {
        // A best match is done whatever the type says; the note only warns that part of the file
        // went unread.
        if (match.Best is not null)
        {
            return (RecognitionStatus.Done, extracted.OcrUnavailable ? "partly_read" : null);
        }
        // a document the customer or the dialogue has confirmed does not await a match:
        // classification can still come and the state says so
        if (type.ConfirmedOther)
        {
            return (RecognitionStatus.Done, null);
        }
        // The checks run in this order: a match, then a confirmed other, then a known type. A
        // known type without a match is still done, and the note says whether requests were
        // missing or just did not fit.
        if (type.Known)
        {
            return (RecognitionStatus.Done,
                extracted.OcrUnavailable ? "partly_read" : itemCount == 0 ? "no_requests" : "no_request_match");
        }
        // watertight: 'garbled' reads are attributable to the reader, not the file
        return (RecognitionStatus.NotRecognised,
            extracted.Garbled ? "garbled" : extracted.OcrUnavailable ? "partly_read_unknown" : "unknown_type");
    }

    /// <summary>The company's own names, off the customer and its profile. It returns none
    /// when the customer is unknown.</summary>
    public async Task<DocumentContext> ContextAsync(Guid customerId, CancellationToken ct)
    {
        var names = await db.Customers.AsNoTracking().Where(c => c.Id == customerId)
            .Select(c => new
            {
                c.DisplayName,
                LegalName = c.Profile == null ? null : c.Profile.LegalName,
                Kvk = c.Profile == null ? null : c.Profile.KvkNumber,
                Vat = c.Profile == null ? null : c.Profile.VatNumber
            }).SingleOrDefaultAsync(ct);
        // An unknown customer yields the same empty context as no customer at all.
        return names is null ? DocumentContext.None
            : new DocumentContext(
                names.DisplayName, names.LegalName, names.Kvk, names.Vat);
    }

    /// <summary>Open and handed-in requests, which are the classifier's candidate set.</summary>
    public async Task<List<ClassifierItem>> CandidatesAsync(Guid customerId, Guid? uploadId, CancellationToken ct)
    {
        Guid? linked = null;
        if (uploadId is { } upload)
        {
            // Only the first link is used; when the upload is linked to no request, linked stays
            // null and the extra clause in the filter matches nothing.
            linked = await db.DocumentRequestUploads.AsNoTracking().Where(l => l.UploadId == upload)
                .Select(l => l.RequestId).FirstOrDefaultAsync(ct);
        }
        // 200 is far more than any busy customer has open at once; closed ones come in
        // only when this upload is linked to them, so this read stays small
        var requests = await db.DocumentRequests.AsNoTracking()
            .Where(r => r.CustomerId == customerId
                && (r.Status == DocumentRequestStatus.Open || r.Status == DocumentRequestStatus.Received || r.Id == linked))
            .OrderByDescending(r => r.CreatedAt).Take(200)
            .Select(r => new { r.Id, r.Title, r.Section, r.ItemKey, r.BatchId, r.CreatedAt })
            .ToListAsync(ct);
        // Batches are read in one query for all requests rather than once per request.
        List<Guid> batchIds = requests.Select(r => r.BatchId).Distinct().ToList();
        Dictionary<Guid, (int? Year, string? PeriodKey)> batches = await db.DocumentRequestBatches.AsNoTracking()
            .Where(b => batchIds.Contains(b.Id))
            .ToDictionaryAsync(b => b.Id, b => (b.Year, (string?)b.PeriodKey), ct);
        return requests.Select(r =>
        {
            (int? Year, string? PeriodKey) batch = batches.GetValueOrDefault(r.BatchId);
            return batch.PeriodKey is null
                ? new ClassifierItem(r.Id, r.Title, r.Section, r.ItemKey, null, null)
                : new ClassifierItem(r.Id, r.Title, r.Section, r.ItemKey, batch.Year, batch.PeriodKey);
        }).ToList();
    }
}
