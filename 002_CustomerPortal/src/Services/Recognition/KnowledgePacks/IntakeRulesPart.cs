using CustomerPortal.Data;
using CustomerPortal.Services.BulkIntake;

namespace CustomerPortal.Services.Recognition.KnowledgePacks;

/// The bulk importer's two learning tables: per-sender triage rules, and "not relevant" rules.
///
/// A <see cref="BulkRuleKind.Person"/> row binds one client, so it is not exported, and an imported
/// one is refused.
public sealed class IntakeRulesPart : KnowledgePart
{
    public override string Name => "intake-rules";
    public override Type Entity => typeof(BulkIntakeRule);
    public override string Title => "ZIP intake and \"not relevant\" rules";

    public override IQueryable<object> Rows(AppDbContext db)
        => db.BulkIntakeRules.OrderBy(r => r.Kind).ThenBy(r => r.Label);

    /// <summary>
    /// Person rules are never written into a package; Check refuses them on the way in as well.
    /// </summary>
    public override bool Exportable(object row) => ((BulkIntakeRule)row).Kind != BulkRuleKind.Person;

    public override string Label(object row)
    {
        var r = (BulkIntakeRule)row;
        return $"{r.Kind}: {r.Label}";
    }

    public override string? Sender(object row) => row is BulkIntakeRule r && r.Kind == BulkRuleKind.Sender ? r.Label : null;
    /// <summary>
    /// Kind plus key, not the label, so relabelling a rule on either side still matches the same
    /// row.
    /// </summary>
    public override string NaturalKey(object row) { var r = (BulkIntakeRule)row; return $"{r.Kind}|{r.Key}"; }

    public override string? Check(object row)
    {
        var r = (BulkIntakeRule)row;
        /// Each kind has its own key shape; any other kind is refused.
        var key = r.Kind switch
        {
            BulkRuleKind.Sender => r.Key.Length > 0 && r.Key == BulkIntakeRules.Key(r.Key),
            BulkRuleKind.DocumentType => DocumentTypes.All.Contains(r.Key),
            BulkRuleKind.Variant => Guid.TryParseExact(r.Key, "N", out _),
            BulkRuleKind.Keywords => r.Key.Length > 0 && r.Key == BulkIntakeRules.Key(r.Key) && !r.Key.Any(char.IsDigit),
            _ => false,
        };
        // Person keys always fail the switch; they get their own reason so a refusal tells why.
        if (!key) return r.Kind == BulkRuleKind.Person ? "client_bound" : "unknown_rule";

        r.Label = r.Label.Trim();
        /// A topic this version does not know goes, the row stays.
        r.Topic = r.Topic is not null && BulkIntakeRules.Topics.Any(t => t.Code == r.Topic) ? r.Topic : null;
        r.Note = string.IsNullOrWhiteSpace(r.Note) ? null : r.Note.Trim();
        r.TimesApplied = 0;
        // Counter and author are local to the exporting database and are reset.
        r.CreatedByName = null;
        // A rule with neither bucket nor topic sorts nothing, so it is refused.
        return r.Bucket is null && r.Topic is null ? "nothing_learned" : null;
    }
}
