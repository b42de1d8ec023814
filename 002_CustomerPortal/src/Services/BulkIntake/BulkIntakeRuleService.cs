using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// The saved sorting rules of the bulk intake: staff and the recognition training save them, the
/// processor applies them (<see cref="BulkIntakeRules" />), the learned-rules page edits them.
/// </summary>
public class BulkIntakeRuleService(AppDbContext db, IStringLocalizer<SharedResource> L)
{
    /// <summary>Every rule, by kind and label.</summary>
    public Task<List<BulkIntakeRule>> AllAsync(CancellationToken ct = default) =>
        db.BulkIntakeRules.AsNoTracking().OrderBy(r => r.Kind).ThenBy(r => r.Label).ToListAsync(ct);

    /// <summary>Saves a rule about what staff saw (a sender, a type, a person's name), keyed the way <see cref="BulkIntakeRules.Matches" /> reads it.</summary>
    public Task<BulkIntakeRule> SaveAsync(BulkRuleKind kind, string label, BulkBucket? bucket, string? topic = null,
        string? actor = null, CancellationToken ct = default) =>
        SaveKeyAsync(kind, kind switch
        {
            BulkRuleKind.Sender or BulkRuleKind.Keywords => BulkIntakeRules.Key(label),
            BulkRuleKind.Person => BulkIntakeRules.NameKey(label),
            _ => label.Trim(),
        }, label, bucket, topic, actor, null, ct);

    /// <summary>Saves the rule for a kind and key: an existing one takes the new bucket, topic and label.</summary>
    public async Task<BulkIntakeRule> SaveKeyAsync(BulkRuleKind kind, string key, string label, BulkBucket? bucket,
        string? topic, string? byName, string? note, CancellationToken ct = default)
    {
        if (key.Length == 0)
            throw new BulkIntakeException(L["This rule has nothing to go by."]);
        var rule = await db.BulkIntakeRules.SingleOrDefaultAsync(r => r.Kind == kind && r.Key == key, ct);
        if (rule is null)
            db.BulkIntakeRules.Add(rule = new BulkIntakeRule { Id = Guid.NewGuid(), Kind = kind, Key = key, CreatedByName = byName });
        rule.Label = label.Trim().Length <= 200 ? label.Trim() : label.Trim()[..200];
        rule.Bucket = bucket;
        rule.Topic = topic;
        rule.Note = note ?? rule.Note;
        await db.SaveChangesAsync(ct);
        return rule;
    }

    /// <summary>Sorts the files of one intake that staff did not place themselves by the rule; returns how many moved.</summary>
    public async Task<int> ApplyToIntakeAsync(Guid intakeId, BulkIntakeRule rule, CancellationToken ct = default)
    {
        if (rule.Bucket is not { } bucket)
            return 0;
        var items = (await db.BulkIntakeItems.Where(i => i.BulkIntakeId == intakeId && !i.BucketByStaff
                && (i.Status == BulkItemStatus.Read || i.Status == BulkItemStatus.Failed)).ToListAsync(ct))
            .Where(i => i.Bucket != bucket && BulkIntakeRules.Matches(rule, i, null)).ToList();
        foreach (var item in items)
        {
            item.Bucket = bucket;
            item.Reason = BulkIntakeRules.Apply(item, [rule], null)?.Reason ?? item.Reason;
        }
        var tracked = await db.BulkIntakeRules.SingleOrDefaultAsync(r => r.Id == rule.Id, ct);
        if (tracked is not null)
            tracked.TimesApplied += items.Count;
        await db.SaveChangesAsync(ct);
        return items.Count;
    }

    /// <summary>Changes what a rule does; a rule that would do nothing is refused.</summary>
    public async Task UpdateAsync(Guid ruleId, BulkBucket? bucket, string? topic, CancellationToken ct = default)
    {
        var rule = await db.BulkIntakeRules.SingleOrDefaultAsync(r => r.Id == ruleId, ct)
            ?? throw new BulkIntakeException(L["This rule was not found."]);
        if (bucket is null && topic is null)
            throw new BulkIntakeException(L["A rule needs a pile or a topic."]);
        if (topic is not null && !BulkIntakeRules.Topics.Any(t => t.Code == topic))
            throw new BulkIntakeException(L["This topic is unknown."]);
        rule.Bucket = bucket;
        rule.Topic = topic;
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid ruleId, CancellationToken ct = default)
    {
        await db.BulkIntakeRules.Where(r => r.Id == ruleId).ExecuteDeleteAsync(ct);
    }
}
