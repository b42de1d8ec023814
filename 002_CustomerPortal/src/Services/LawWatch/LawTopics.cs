namespace CustomerPortal.Services.LawWatch;

/// <summary>
/// The law-watch topic tags: the rule texts of <see cref="LawWatchSettings"/> ("tag: phrase, phrase"
/// per keyword line, "BWB: tag, tag" per law line) and the tagging of an item with them.
/// </summary>
public static class LawTopics
{
    /// <summary>The tags the office works with, and their names for people.</summary>
    private static readonly Dictionary<string, string> Names = new(StringComparer.Ordinal)
    {
        ["box1-wage"] = "Wage and box 1",
        ["own-home"] = "Own home",
        ["box3"] = "Box 3",
        ["entrepreneur"] = "Entrepreneurs",
        ["vat"] = "VAT",
        ["payroll"] = "Payroll taxes",
        ["corporate-tax"] = "Corporate income tax",
        ["rental"] = "Rental",
        ["gift-inheritance"] = "Gift and inheritance tax",
        ["woz"] = "WOZ",
        ["wwft"] = "Wwft",
        ["allowances"] = "Allowances",
        ["healthcare-costs"] = "Healthcare costs and gifts",
        ["procedure"] = "Procedure and assessments",
    };

    public static IReadOnlyCollection<string> Known => Names.Keys;

    public static bool IsKnown(string topic) => Names.ContainsKey(topic);

    /// <summary>The name of a tag for people; an unknown tag is its own name.</summary>
    public static string NameOf(string topic) => Names.GetValueOrDefault(topic, topic);

    /// <summary>A stored comma-separated topic list as its tags.</summary>
    public static IReadOnlyList<string> Split(string? topics) =>
        (topics ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Lower case without accents, so "Cliëntenonderzoek" finds "clientenonderzoek".</summary>
    public static string Normalize(string? text) => Lists.ListSearch.Fold(text?.Trim());

    /// <summary>
    /// The "key: a, b, c" lines of a rule text: key and its comma-separated parts. Empty lines and
    /// lines starting with # are skipped; a line without a key or parts goes to problems.
    /// </summary>
    public static IEnumerable<(string Key, IReadOnlyList<string> Parts, string Raw)> Lines(string? text, List<string>? problems = null)
    {
        foreach (var line in (text ?? "").Split('\n'))
        {
            var raw = line.Trim();
            if (raw.Length == 0 || raw.StartsWith('#')) continue;
            var colon = raw.IndexOf(':');
            var key = colon > 0 ? raw[..colon].Trim() : "";
            var parts = colon > 0
                ? raw[(colon + 1)..].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                : [];
            if (key.Length == 0 || parts.Length == 0)
            {
                problems?.Add(raw);
                continue;
            }
            yield return (key, parts, raw);
        }
    }

    /// <summary>One phrase that raises a tag; with Prefix it matches every word that starts with it.</summary>
    public sealed record KeywordRule(string Topic, string Phrase, bool Prefix);

    public static IReadOnlyList<KeywordRule> ParseKeywordRules(string? text, List<string>? problems = null)
    {
        var rules = new List<KeywordRule>();
        foreach (var (key, parts, _) in Lines(text, problems))
            foreach (var part in parts)
            {
                var phrase = Normalize(part.TrimEnd('*'));
                if (phrase.Length > 0) rules.Add(new(key, phrase, part.EndsWith('*')));
            }
        return rules;
    }

    /// <summary>"BWB: tag, tag" lines: law id → tags. A line whose key is no BWB id is a problem.</summary>
    public static IReadOnlyDictionary<string, List<string>> ParseLawRules(string? text, List<string>? problems = null)
    {
        var map = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var (key, parts, raw) in Lines(text, problems))
        {
            if (BwbIds.Normalize(key) is not { } id)
            {
                problems?.Add(raw);
                continue;
            }
            map[id] = [.. parts];
        }
        return map;
    }

    /// <summary>The tags of an item: those of its law, then those whose phrases occur in its title or summary.</summary>
    public static IEnumerable<string> Tag(string? title, string? summary, string? lawId,
        IReadOnlyList<KeywordRule> keywords, IReadOnlyDictionary<string, List<string>> laws)
    {
        var tags = new List<string>();
        if (BwbIds.Normalize(lawId) is { } id && laws.TryGetValue(id, out var lawTags)) tags.AddRange(lawTags);
        var text = " " + string.Join(' ', Words(title), Words(summary)) + " ";
        foreach (var rule in keywords)
        {
            var phrase = " " + Words(rule.Phrase);
            if (text.Contains(rule.Prefix ? phrase : phrase + " ", StringComparison.Ordinal)) tags.Add(rule.Topic);
        }
        return tags.Distinct();
    }

    private static string Words(string? text) =>
        string.Join(' ', Normalize(text).Split((char[])[' ', '\t', '\r', '\n', '.', ',', ';', ':', '!', '?', '(', ')', '"', '\'', '/'],
            StringSplitOptions.RemoveEmptyEntries));
}
