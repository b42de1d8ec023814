using CustomerPortal.Data;
using CustomerPortal.Services.DocumentRequests;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Recognition;

/// <summary>Counts and manages the "Learned" list: learned layouts, their fields and blocks, and the stored
/// MRZ value corrections.</summary>
public class LearnedOverviewService
{
    private readonly AppDbContext db;
    private readonly AuditLog audit;
    private readonly LearnedLayoutService layouts;

    /// <summary>Completed (or undetermined) documents a 'teach this document' draw can be based on.</summary>
    public const int SampleCount = 8;

    public LearnedOverviewService(AppDbContext db, AuditLog audit, LearnedLayoutService layouts)
    {
        this.db = db;
        this.audit = audit;
        this.layouts = layouts;
    }

    /// <summary>Badge numbers for the Learned list: layouts with fields or blocks, layouts with a type or
    /// category, ID learning layouts kept apart, bulk intake rules and the stored MRZ value corrections.</summary>
    public async Task<LearnedCounts> CountsAsync(CancellationToken ct = default)
    {
        var all = await db.RecognitionTemplates.AsNoTracking()
            .Select(t => new { t.FieldsJson, t.BlocksJson, t.DocumentType, t.Category, t.IdsJson }).ToListAsync(ct);
        // Counts are built in memory because the layout JSON has to be parsed, so every template
        // row is loaded on each call.
        return new(
            all.Count(t => !IdLayouts.IsIdLayout(LearnedLayouts.ParseJson<string>(t.IdsJson)) &&
                           (LearnedLayouts.ParseJson<TemplateField>(t.FieldsJson).Count > 0
                            || LearnedLayouts.ParseJson<TemplateBlock>(t.BlocksJson).Count > 0)),
            all.Count(t => !IdLayouts.IsIdLayout(LearnedLayouts.ParseJson<string>(t.IdsJson))
                           && (t.DocumentType != null || t.Category != null)),
            all.Count(t => IdLayouts.IsIdLayout(LearnedLayouts.ParseJson<string>(t.IdsJson))),
            await db.BulkIntakeRules.CountAsync(ct),
            await db.MrzLearnedCorrections.CountAsync(ct));
    }

    /// <summary>Templates for editing, ordered by name.</summary>
    public Task<List<RecognitionTemplate>> TemplatesAsync(CancellationToken ct = default) =>
        db.RecognitionTemplates.AsNoTracking().OrderBy(t => t.Name).ToListAsync(ct);

    /// <summary>Stored MRZ value corrections, most-used first, for the Learned list.</summary>
    public Task<List<MrzLearnedCorrection>> IdCorrectionsAsync(CancellationToken ct = default) =>
        db.MrzLearnedCorrections.AsNoTracking()
            .OrderByDescending(c => c.Count).ThenBy(c => c.Field).Take(200).ToListAsync(ct);

    /// <summary>Recognised documents to draw a template around — visible to the viewer, never the sensitive
    /// ones, newest first.</summary>
    public async Task<List<TeachSample>> SamplesAsync(string? documentType = null, CancellationToken ct = default,
        DocumentRequestViewer? viewer = null)
    {
        var q = Visible(db.DocumentRecognitions.AsNoTracking()
            .Where(r => !r.Sensitive && (r.Status == RecognitionStatus.Done || r.Status == RecognitionStatus.NotRecognised)), viewer);
        if (!string.IsNullOrEmpty(documentType)) q = q.Where(r => r.DocumentType == documentType);
        return await q.OrderByDescending(r => r.FinishedAt).Take(SampleCount)
            .Select(r => new TeachSample(r.Id, r.FileName, r.DocumentType, r.FinishedAt))
            .ToListAsync(ct);
    }

    /// <summary>Id of the newest visible recognised document the template was learned from or tagged — so the
    /// order can be re-run against that template — or null.</summary>
    public async Task<Guid?> ExampleOfAsync(RecognitionTemplate template, CancellationToken ct = default,
        DocumentRequestViewer? viewer = null)
    {
        var ids = LearnedLayouts.ParseJson<Guid>(template.ExamplesJson);
        // Includes documents listed as examples and documents tagged with this template, then
        // returns only the newest one the viewer may see.
        return await Visible(db.DocumentRecognitions.AsNoTracking()
                .Where(r => ids.Contains(r.Id) || r.TemplateId == template.Id), viewer)
            .OrderByDescending(r => r.FinishedAt).Select(r => (Guid?)r.Id).FirstOrDefaultAsync(ct);
    }

    /// <summary>Staff see all; an account manager only documents of their own customers.</summary>
    private IQueryable<DocumentRecognition> Visible(IQueryable<DocumentRecognition> q, DocumentRequestViewer? viewer)
    {
        // A null viewer or one that sees all gets the query unfiltered, so callers that pass no
        // viewer see every document.
        if (viewer is null || viewer.SeesAll) return q;
        // A viewer without an account manager id filters by Guid.Empty, which matches only
        // customers whose AccountManagerId equals that value.
        var own = viewer.AccountManagerId ?? Guid.Empty;
        // The customer check stays inside the query, so the database filters by ownership before
        // ordering and Take run.
        return q.Where(r => db.Customers.Any(c => c.Id == r.CustomerId && c.AccountManagerId == own));
    }

    // ---- Manage templates ---------------------------------------------

    /// <summary>Renames a learned layout and/or (regular layouts only) moves it to another type.</summary>
    public async Task<bool> UpdateTemplateAsync(Guid id, string? name, string? documentType,
        CancellationToken ct = default)
    {
        var t = await db.RecognitionTemplates.SingleOrDefaultAsync(t => t.Id == id, ct);
        // A null documentType passes this check and means the type is not being changed by this
        // call; "other" and unknown types are refused before anything is written.
        if (t is null || (documentType != null
                          && (!DocumentTypes.All.Contains(documentType)
                              || documentType == "other"))) return false;
        // Captured before any edit so the audit entry can record both the old and the new name and
        // type.
        var (oldName, oldType) = (t.Name, t.DocumentType);
        if (!string.IsNullOrWhiteSpace(name))
            t.Name = name.Trim().Length <= 200 ? name.Trim() : name.Trim()[..200];
        // Keep ID learning layouts out of the document-type flow; only regular layouts move between types.
        if (documentType != null && !IdLayouts.IsIdLayout(LearnedLayouts.ParseJson<string>(t.IdsJson))) t.DocumentType = documentType;
        audit.Add("recognition.template_changed", null, "RecognitionTemplate", id.ToString(),
            new { From = new { Name = oldName, DocumentType = oldType }, To = new { t.Name, t.DocumentType } });
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>Removes one learned field by its key. False if it wasn't there.</summary>
    public async Task<bool> RemoveFieldAsync(Guid id, string key, CancellationToken ct = default)
    {
        var t = await db.RecognitionTemplates.SingleOrDefaultAsync(t => t.Id == id, ct);
        if (t is null || string.IsNullOrEmpty(key)) return false;
        var fields = LearnedLayouts.ParseJson<TemplateField>(t.FieldsJson);
        var kept = fields.Where(f => f.Key != key).ToList();
        // An unchanged count means no field had this key, so nothing is saved and no audit entry
        // is written.
        if (kept.Count == fields.Count) return false;
        t.FieldsJson = System.Text.Json.JsonSerializer.Serialize(kept);
        audit.Add("recognition.template_changed", null, "RecognitionTemplate", id.ToString(),
            new { t.Name, RemovedField = key });
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>Deletes a learned layout outright.</summary>
    public Task<bool> DeleteTemplateAsync(Guid id, CancellationToken ct = default) => layouts.DeleteAsync(id, ct);

    /// <summary>Edits one learned non-regular block — its printed title and/or removing a learned field.</summary>
    public async Task<bool> UpdateBlockAsync(Guid id, string kind, string? anchor, string? removeField = null,
        CancellationToken ct = default)
    {
        var t = await db.RecognitionTemplates.SingleOrDefaultAsync(t => t.Id == id, ct);
        // ParseJson receives null when the template is missing; the null check on t follows below,
        // so the parse has to tolerate a null input.
        var blocks = LearnedLayouts.ParseJson<TemplateBlock>(t?.BlocksJson);
        var block = blocks.FirstOrDefault(b => b.Kind == kind);
        if (t is null || block is null) return false;
        var oldAnchor = block.Anchor;
        var changed = block;
        // Retitling is refused for '@iban' rows, but removing a field from one is still allowed.
        if (anchor != null && block.Anchor == "@iban") return false; // IBAN is a field, not a titled block
        if (anchor != null)
        {
            // The title is the printed label, written out in at most six words.
            var words = DocumentClassifier.Normalize(anchor).Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(t => t.Any(char.IsLetter) && !t.Any(char.IsDigit)).ToList();
            // Seven or more words, or none left after filtering, reject the whole edit, including
            // any field removal in the same call.
            if (words.Count is > 6 or 0) return false;
            changed = changed with { Anchor = string.Join(" ", words) };
        }
        if (!string.IsNullOrEmpty(removeField))
            changed = changed with
            {
                // On an '@iban' row the only field is the IBAN — removing it removes the whole row.
                Fields = block.Anchor == "@iban" && removeField == "iban" ? [] :
                         changed.Fields.Where(f => f.Key != removeField).ToList()
            };
        // Every block left with no fields is dropped here, including other blocks that were
        // already empty, not only the edited one.
        blocks = blocks.Select(b => b.Kind == kind ? changed : b).Where(b => b.Fields.Count > 0).ToList();
        // An empty list is stored as null rather than "[]", matching DeleteBlockAsync.
        t.BlocksJson = blocks.Count == 0 ? null : System.Text.Json.JsonSerializer.Serialize(blocks);
        audit.Add("recognition.template_changed", null, "RecognitionTemplate", id.ToString(),
            new { t.Name, Block = kind, FromAnchor = oldAnchor, changed.Anchor, RemovedField = removeField,
                  BlockRemoved = changed.Fields.Count == 0 });
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>Deletes one learned non-regular block outright.</summary>
    public async Task<bool> DeleteBlockAsync(Guid id, string kind, CancellationToken ct = default)
    {
        var t = await db.RecognitionTemplates.SingleOrDefaultAsync(t => t.Id == id, ct);
        var blocks = LearnedLayouts.ParseJson<TemplateBlock>(t?.BlocksJson);
        // Returns false both for a missing template and for a kind that does not exist, so callers
        // cannot tell which case occurred.
        if (t is null || blocks.All(b => b.Kind != kind)) return false;
        blocks = blocks.Where(b => b.Kind != kind).ToList();
        t.BlocksJson = blocks.Count == 0 ? null : System.Text.Json.JsonSerializer.Serialize(blocks);
        audit.Add("recognition.template_changed", null, "RecognitionTemplate", id.ToString(), new { t.Name, RemovedBlock = kind });
        await db.SaveChangesAsync(ct);
        return true;
    }

    // ---- Learned ID corrections ---------------------------------------

    /// <summary>Forgets one stored MRZ value correction — remove a bad learning. False if it wasn't there.</summary>
    public async Task<bool> DeleteIdCorrectionAsync(Guid id, CancellationToken ct = default)
    {
        var c = await db.MrzLearnedCorrections.SingleOrDefaultAsync(c => c.Id == id, ct);
        if (c is null) return false;
        db.MrzLearnedCorrections.Remove(c);
        audit.Add("recognition.id_correction_deleted", null, "MrzLearnedCorrection", id.ToString(),
            new { c.Kind, c.Field, c.Count });
        await db.SaveChangesAsync(ct);
        return true;
    }
}
