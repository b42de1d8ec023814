using System.Globalization;
using System.Text;
using CustomerPortal.Data;
using CustomerPortal.Services.Documents;

namespace CustomerPortal.Services.BulkIntake;

/// <summary>
/// The saved sorting rules of the bulk intake: the keys they are stored under and how a rule
/// decides a file's bucket.
/// </summary>
public static class BulkIntakeRules
{
    /// <summary>The reason a file carries when a rule about a person sorted it.</summary>
    public const string PersonsReason = "rule_person";

    /// <summary>The topics a rule may name: the folders documents are filed in.</summary>
    public static IReadOnlyList<DocumentCategory> Topics => DocumentCategories.All;

    /// <summary>Lower case without accents, every other sign a single space: "Jansen B.V." gives "jansen b v".</summary>
    public static string Key(string? value)
    {
        var sb = new StringBuilder();
        foreach (var c in (value ?? "").Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                continue;
            if (char.IsLetterOrDigit(c))
                sb.Append(char.ToLowerInvariant(c));
            else if (sb.Length > 0 && sb[^1] != ' ')
                sb.Append(' ');
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>A person's name as a key: the words of <see cref="Key" /> without digits, "J. de Vries" gives "j de vries".</summary>
    public static string NameKey(string? name) =>
        string.Join(' ', Key(name).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => new string(w.Where(char.IsLetter).ToArray())).Where(w => w.Length > 0));

    /// <summary>The distinct words of a text, as keys.</summary>
    public static IReadOnlySet<string> TextWords(string? text) =>
        Key(text).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);

    /// <summary>Whether a rule speaks about this file.</summary>
    public static bool Matches(BulkIntakeRule rule, BulkIntakeItem item, IReadOnlySet<string>? words) => rule.Kind switch
    {
        BulkRuleKind.Sender => rule.Key.Length > 0 && Key(item.Sender) == rule.Key,
        BulkRuleKind.DocumentType => item.DocumentType is not null && item.DocumentType == rule.Key,
        BulkRuleKind.Person => BulkIntakeWizard.NamesOf(item.Subject, item.PartnerHint).Any(n => NameKey(n) == rule.Key),
        BulkRuleKind.Variant => item.TemplateId is { } t && t.ToString("N") == rule.Key,
        BulkRuleKind.Keywords => words is not null && rule.Key.Length > 0
            && rule.Key.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(words.Contains),
        _ => false,
    };

    /// <summary>
    /// The first rule that speaks about the file decides its bucket, unless staff placed the file
    /// themselves. Null when no rule applies.
    /// </summary>
    public static (BulkBucket Bucket, string Reason, BulkIntakeRule Rule)? Apply(BulkIntakeItem item,
        IEnumerable<BulkIntakeRule> rules, IReadOnlySet<string>? words)
    {
        if (item.BucketByStaff)
            return null;
        var rule = rules.OrderBy(r => r.Kind).FirstOrDefault(r => r.Bucket is not null && Matches(r, item, words));
        return rule is null ? null : (rule.Bucket!.Value, "rule_" + rule.Kind.ToString().ToLowerInvariant(), rule);
    }
}
