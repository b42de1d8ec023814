using System.Globalization;
using System.Linq;
using System.Text.Json;
using CustomerPortal.Data;
using Microsoft.Extensions.Localization;
namespace CustomerPortal.Services.Recognition;

/// <summary>
/// Lets the customer teach by example. For a document type, the guide lists the fields to mark
/// one by one, together with what the system already read. The answers become a reusable
/// template for that type.
/// </summary>
public static class TeachGuide
{
    public const string Absent = "absent";

    /// <summary>The most answer lines read from one submission.</summary>
    public const int MaxAnswers = 60;

    /// <summary>
    /// The natural order of the steps for a type. The issuer comes first, then the dates and
    /// periods, then the amounts, then the numbers, then the names, and the rest last. Fields
    /// of equal rank keep their own order.
    /// </summary>
    public static int Rank(TeachField field) => field.Key switch
    {
        "issuer" => 0,
        _ when field.Kind is "year" or "date" or "period" || field.Key is "tijdvak" or "valuation-date" => 1,
        _ when field.Kind == "amount" => 2,
        _ when field.Kind is "kvk" or "iban" or "branch" || field.Key.EndsWith("-number", StringComparison.Ordinal) => 3,
        _ when field.Key.EndsWith("-name", StringComparison.Ordinal) || field.Key == "account-holder" => 4,
        _ => 5,
    };

    /// <summary>
    /// The steps of the guide for a type, in the order to ask them, minus the categories the
    /// customer has declared missing. The list is empty for a type that is not taught: no type,
    /// sensitive documents, and "other".
    /// </summary>
    public static IReadOnlyList<TeachField> Fields(string type, IEnumerable<string>? absent = null)
    {
        // Untaught types stop here before any layout lookup, so they get no steps and, through
        // Steps, no guide at all.
        if (type is null or "other" || DocumentTypes.IsSensitive(type)) return [];
        var skip = (absent ?? []).ToHashSet(StringComparer.Ordinal);
        var fields = LearnedLayouts.FieldsFor(type).Where(f => !skip.Contains(f.Key)).ToList();
        // An account register keeps its reading order: the issuer, then the year, then the
        // register's fields in the order the block lists them, then the rest by rank.
        var block = RepeatingBlocks.Offered(fields);
        // The register order applies only when the accounts block is offered and an account-kind
        // step survives the absence filter; otherwise the plain rank order below is used.
        if (block.Contains("accounts") && fields.Any(f => f.Key == "account-kind"))
        {
            var keys = RepeatingBlocks.Keys["accounts"];
            // Issuer sorts as 0 and year as 1, the block's keys as 10 plus their position, and
            // every other field as 100 plus its rank. A field third in the block therefore sorts
            // as 12, ahead of any ranked field.
            return fields
                .Select((f, i) => (f, i))
                .OrderBy(x => x.f.Key == "issuer" ? 0 : x.f.Key == "year" ? 1
                    : (Array.IndexOf(keys, x.f.Key) is var p && p >= 0) ? 10 + p : 100 + Rank(x.f))
                .ThenBy(x => x.i)
                .Select(x => x.f)
                .ToList();
        }
        // OrderBy is a stable sort, and the original index as a tie-breaker makes that explicit:
        // fields of equal rank keep the order the layout gave them.
        return fields.Select((f, i) => (f, i))
            .OrderBy(x => Rank(x.f))
            .ThenBy(x => x.i)
            .Select(x => x.f)
            .ToList();
    }

    /// <summary>
    /// The steps of a type set against the facts the machine read. These are the same steps as
    /// Fields, minus the categories declared missing. Each step carries its value, which is null
    /// when the machine found none, and the source of a known value: taught, learned, or the
    /// built-in recognition rules. The document's year counts as the value of its year step.
    /// </summary>
    public static IReadOnlyList<GuideStep> Steps(string type, IEnumerable<DocumentFact> facts,
        int? year, IEnumerable<string>? learnedKeys, IEnumerable<string>? taughtKeys,
        IEnumerable<string>? absent, IStringLocalizer? L)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // TryAdd keeps the first fact read for a key; later facts with the same key are ignored.
        foreach (var fact in facts) values.TryAdd(fact.Key, fact.Value);
        // The year argument overrides any fact keyed "year", written with invariant digits so that
        // 2023 always reads "2023".
        if (year is { } y) values["year"] = y.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var learned = (learnedKeys ?? []).ToHashSet(StringComparer.Ordinal);
        var taught = (taughtKeys ?? []).ToHashSet(StringComparer.Ordinal);
        return Fields(type, absent)
            .Select(f =>
            {
                var value = values.GetValueOrDefault(f.Key);
                // A taught key outranks a learned one, and a source is only given when a value was
                // found.
                var source = value is null ? null : taught.Contains(f.Key) ? "taught"
                    : learned.Contains(f.Key) ? "learned" : "rules";
                return new GuideStep(f.Key, RecognitionView.TeachLabel(f.Key, type, L), f.Kind, value, source);
            })
            .ToList();
    }

    /// <summary>
    /// The absence rules a template holds, as category keys. This is the declaration a customer
    /// made once for a type instead of per document. The list is empty when there is no template.
    /// </summary>
    public static IReadOnlyList<string> AbsentKeys(RecognitionTemplate? template)
        => template is null ? new List<string>() : LearnedLayouts.ParseJson<TemplateField>(template.FieldsJson)
            .Where(f => f.Where == Absent).Select(f => f.Key).ToList();

    /// <summary>An absence rule for a field: a template entry that marks the field as missing.</summary>
    public static TemplateField AbsentRule(string key)
        => new(key, "", Absent, 0, 0, 0, 0, 0, 0, 0, 0);

    /// <summary>The steps of the guide as JSON.</summary>
    public static string Json(IReadOnlyList<GuideStep> steps)
        => JsonSerializer.Serialize(steps.Select(s => new { key = s.Key, label = s.Label, kind = s.Kind, value = s.Value, source = s.Source }));

    /// <summary>
    /// The answers of a submission, one line per step. TeachBox reads the lines whose mode is
    /// region or typed. The other lines have the form key|mode|page|indexes|alternatives, where
    /// the mode is taught, ok or absent and the lists are separated by commas. A taught line
    /// needs a page and at least one index. Malformed lines, lines naming no known field, and
    /// repeated keys are dropped.
    /// </summary>
    public static List<GuideAnswer> Parse(string? guide)
    {
        var output = new List<GuideAnswer>();
        // Blank lines are dropped before the cap, so only lines with content count toward the
        // sixty.
        foreach (var line in (guide ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(MaxAnswers))
        {
            var parts = line.Split('|');
            // Region and typed lines skip the known-field and mode checks below; TeachBox does its
            // own checks, and only the duplicate key is tested here.
            if (parts.Length > 1 && parts[1] is "region" or "typed")
            {
                var boxed = TeachBox.Parse(parts);
                if (boxed is not null && output.All(a => a.Key != boxed.Key)) output.Add(boxed);
                continue;
            }
            if (parts.Length < 2 || LearnedLayouts.Fields.All(f => f.Key != parts[0])) continue;
            if (parts[1] is not ("taught" or "ok" or Absent)) continue;
            // The first line for a key wins, whatever its mode, including a region or typed line
            // that came earlier.
            if (output.Any(a => a.Key == parts[0])) continue;
            // NumberStyles.None rejects signs and spaces, so "-1" or "+2" leaves the page at 0,
            // and a taught line with such a page is then dropped.
            var page = parts.Length > 2 && int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var p) ? p : 0;
            var offsets = parts.Length > 3 ? Indexes(parts[3]) : [];
            var alternatives = parts.Length > 4 ? Indexes(parts[4]) : [];
            if (parts[1] == "taught" && (page < 1 || offsets.Count == 0)) continue;
            output.Add(new(parts[0], parts[1], page, offsets, alternatives));
        }
        return output;
    }

    /// <summary>
    /// The value the system would teach from a region, read live as the customer draws. It
    /// reads the first forty non-blank words under the box, each cut to 100 characters, the way
    /// the field reads them. The result is null for an unknown field, for a field of an
    /// identity layout, and when there are no words.
    /// </summary>
    public static string? Preview(string fieldKey, IEnumerable<string> words)
    {
        // A key known to an identity layout yields no field even if a learned layout also lists
        // it, so its preview is always null.
        var field = IdLayouts.Field(fieldKey) is null ? LearnedLayouts.Fields.FirstOrDefault(f => f.Key == fieldKey) : null;
        var sample = (words ?? []).Where(w => !string.IsNullOrWhiteSpace(w)).Take(40).Select(w => w.Length > 100 ? w[..100] : w).ToList();
        return field is null || sample.Count == 0 ? null : LearnedLayouts.ValueOf(field, sample);
    }

    /// <summary>
    /// Negative or unreadable entries are dropped, duplicates are removed, and at most forty
    /// indexes are kept, so "3,3,x,5" gives [3, 5].
    /// </summary>
    private static List<int> Indexes(string list) => list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(v => int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out var i) ? i : -1).Where(i => i >= 0).Distinct().Take(40).ToList();
}

/// <summary>One step of the guide: the machine's best answer, or what it did not find.</summary>
public record GuideStep(string Key, string Label, string Kind, string? Value, string? Source);
