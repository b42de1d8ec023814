using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using CustomerPortal.Data;
using CustomerPortal.Services.Documents;

namespace CustomerPortal.Services.Recognition.KnowledgePacks;

/// Document layouts.
///
/// What does not travel: examples (the evidence the row was built from) and usage counters.
public sealed partial class TemplatesPart : KnowledgePart
{
    public override string Name => "templates";
    public override Type Entity => typeof(RecognitionTemplate);
    public override string Title => "Learned layouts, variants and kinds";

    public override IQueryable<object> Rows(AppDbContext db) => db.RecognitionTemplates.OrderBy(t => t.Name);

    /// <summary>
    /// A row counts as an identity layout when its ids say so, which decides both Sender and how
    /// fields are scrubbed.
    /// </summary>
    private static bool IsId(RecognitionTemplate t) => IdLayouts.IsIdLayout(LearnedLayouts.ParseJson<string>(t.IdsJson));

    public override string Label(object row)
    {
        var t = (RecognitionTemplate)row;
        return string.IsNullOrEmpty(t.Variant) ? t.Name : $"{t.Name} ({t.Variant})";
    }

    /// <summary>
    /// Identity layouts are named after a document, not a sender, so they teach no sender sorting.
    /// </summary>
    public override string? Sender(object row) => row is RecognitionTemplate t && !IsId(t) ? t.Name : null;

    public override void Export(object row, JsonObject record)
    {
        var t = (RecognitionTemplate)row;

        /// Everything but the layout fingerprints (<c>lh:</c>).
        record["IdsJson"] = KnowledgePart.CleanList(t.IdsJson, i => !i.StartsWith("lh:", StringComparison.Ordinal), 20);

        /// With fewer than two examples, only the header words that are part of the sender's own name travel.
        if (t.Examples < 2)
        {
            // Header words are compared against the same normalized form the intake rules use for
            // sender names, word by word.
            var company = BulkIntake.BulkIntakeRules.Key(t.Name).Split(' ').ToHashSet(StringComparer.Ordinal);
            record["HeaderWordsJson"] = KnowledgePart.CleanList(t.HeaderWordsJson, company.Contains, 40);
        }
    }

    /// <summary>
    /// Base copy first, then the fingerprints saved beforehand are put back in front, since the
    /// incoming row carries none.
    /// </summary>
    public override void Overwrite(Microsoft.EntityFrameworkCore.Metadata.IEntityType type, object from, object to)
    {
        /// The layout fingerprints already on the row are carried across rather than blanked.
        var fingerprints = LearnedLayouts.ParseJson<string>(((RecognitionTemplate)to).IdsJson).Where(i => i.StartsWith("lh:", StringComparison.Ordinal)).ToList();
        base.Overwrite(type, from, to);
        if (fingerprints.Count > 0)
        {
            var t = (RecognitionTemplate)to;
            // Fingerprints come first so that, when the cap of 20 bites, incoming ids are the ones
            // cut.
            t.IdsJson = JsonSerializer.Serialize(fingerprints.Concat(LearnedLayouts.ParseJson<string>(t.IdsJson)).Distinct().Take(20).ToList());
        }
    }

    public override string NaturalKey(object row)
    {
        var t = (RecognitionTemplate)row;
        // An identity layout is keyed by its layout id alone; any other row by normalized name and
        // variant, so an empty variant still yields a stable key.
        return LearnedLayouts.ParseJson<string>(t.IdsJson).FirstOrDefault(i => i.StartsWith("idlayout:", StringComparison.Ordinal))
               ?? $"sender:{BulkIntake.BulkIntakeRules.Key(t.Name)}|{BulkIntake.BulkIntakeRules.Key(t.Variant)}";
    }

    public override string? Check(object row)
    {
        var t = (RecognitionTemplate)row;
        t.Name = t.Name.Trim();
        if (t.Name.Length == 0) return "no_name";

        // "other" is refused even when it is in the known list; a null kind passes.
        if (t.DocumentType is not null && !DocumentTypes.All.Contains(t.DocumentType) || t.DocumentType == "other") return "unknown_kind";
        /// Not a reason to refuse: a category this version does not know is dropped and the row still arrives.
        if (t.Category is not null && !DocumentCategories.IsKnown(t.Category)) t.Category = null;

        // Ids are filtered before IsId runs, so only a well-shaped idlayout id can mark the row as
        // identity.
        t.IdsJson = KnowledgePart.CleanList(t.IdsJson, i => IdShape().IsMatch(i), 20);

        var id = IsId(t);
        /// Header words are letters only, two to forty of them per word.
        t.HeaderWordsJson = KnowledgePart.CleanList(t.HeaderWordsJson, static w => w.Length is >= 2 and <= 40 && w.All(char.IsLetter), 40);
        // Labels: up to 80 entries, each at most 80 characters of words and marks.
        t.LabelsJson = KnowledgePart.CleanList(t.LabelsJson, static l => KnowledgePart.IsWords(l, 80), 80);
        /// Entry by entry rather than as a whole: one bad field must not forfeit the others.
        var fields = LearnedLayouts.ParseJson<TemplateField>(t.FieldsJson).OfType<TemplateField>().Select(f => Field(f, id)).OfType<TemplateField>().Take(100).ToList();
        t.FieldsJson = fields.Count == 0 ? null : JsonSerializer.Serialize(fields);
        /// Each block's own fields run through the same <see cref="Field"/> gate.
        var blocks = LearnedLayouts.ParseJson<TemplateBlock>(t.BlocksJson)
            .OfType<TemplateBlock>()
            .Where(b => b is not null
                        && KnowledgePart.IsWords(b.Kind, 40)
                        && KnowledgePart.IsWords(b.Anchor ?? "", 80)
                        && Finite(b.X, b.Y, b.Height))
            .Select(b => b with { Fields = (b.Fields ?? new List<TemplateField>()).OfType<TemplateField>().Select(f => Field(f, false)).OfType<TemplateField>().Take(30).ToList() })
            .Where(b => b.Fields.Count > 0)
            .DistinctBy(b => b.Kind)
            .Take(10)
            .ToList();
        // Blocks are kept only with at least one valid field, one per Kind, at most 10, 30 fields
        // each.
        t.BlocksJson = blocks.Count == 0 ? null : JsonSerializer.Serialize(blocks);
        /// Examples never travel.
        t.ExamplesJson = null;
        // Examples is kept only as a count, held to 0..100000.
        t.Examples = Math.Clamp(t.Examples, 0, 100_000);
        /// Usage counters are the exporter's, not the receiver's.
        t.TimesUsed = 0;
        t.LastUsedAt = null;
        /// An identity layout is always an identity document.
        if (id) t.DocumentType = "id-document";
        /// A row that teaches nothing at all — no layout, no kind, no folder — only noise.
        return fields.Count == 0 && blocks.Count == 0 && t.DocumentType is null && t.Category is null ? "nothing_learned" : null;
    }

    /// An unreadable entry loses nothing but the suggestion it carried; the layout and the rest of the
    /// arrays still travel.
    private static TemplateField? Field(TemplateField? f, bool id)
    {
        // (uint) turns a negative page into a large number, so one test keeps Page within 0..50.
        if (f is null || LearnedLayouts.Field(f.Key) is null || !KnowledgePart.IsWords(f.Anchor ?? "", 120) || !KnowledgePart.IsWords(f.Where, 20)
            || (uint)f.Page > 50u || !Finite(f.X, f.Y, f.W, f.Dx, f.Dy, f.H) || f.Words is < 0 or > 50) return null;
        // A null anchor travels as empty, so readers of the field need not handle null.
        f = f with { Anchor = f.Anchor ?? "" };
        /// On an identity layout, keys such a document never carries are scrubbed.
        return id ? IdLayouts.Scrub(f) : f;
    }

    /// Finite page fractions, with room for a point a little outside the page.
    private static bool Finite(params double[] values) => values.All(v => double.IsFinite(v) && Math.Abs(v) <= 10);

    /// The shapes an id may take: a registration number, a bank code, a municipality, or an identity layout.
    [System.Text.RegularExpressions.GeneratedRegex("^(kvk:[0-9]{8}|bank:[A-Z]{4}|gemeente:[a-z ]{1,60}|idlayout:[a-z-]{1,30}:[A-Z<]{1,3})$", System.Text.RegularExpressions.RegexOptions.None, 1000)]
    private static partial System.Text.RegularExpressions.Regex IdShape();
}
