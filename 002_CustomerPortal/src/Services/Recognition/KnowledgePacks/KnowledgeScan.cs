using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CustomerPortal.Services.BulkIntake;
using CustomerPortal.Services.Persons;

namespace CustomerPortal.Services.Recognition.KnowledgePacks;

/// <summary>Scans a pack record for personal data: citizen service numbers, IBANs, e-mail addresses
/// and known names.</summary>
public static partial class KnowledgeScan
{
    /// <summary>Legal-form phrases at the end of a company name.</summary>
    [GeneratedRegex(@"(?: (?:b ?v|n ?v|v ?o ?f|c ?v|holding|bv i ?o|i ?o|eenmanszaak|stichting|vereniging))+$", RegexOptions.None, 1000)]
    private static partial Regex LegalForm();

    /// <summary>
    /// Returns null for keys shorter than five characters, so short names are never matched.
    /// </summary>
    public static string? NameKey(string name)
    {
        // The key is only trustworthy when the name is long enough.
        var key = Words(LegalForm().Replace(BulkIntakeRules.Key(name), ""));
        // A key as short as "jan" would match ordinary words and flood the scan with false hits.
        return key.Length < 5 ? null : key;
    }

    /// <summary>Keeps the words of three letters or more.</summary>
    private static string Words(string key) =>
        string.Join(" ", key.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => w.Length >= 3));

    /// <summary>Anything a deterministic pattern can put a name to, one hit per kind and name.</summary>
    public static List<ScanHit> Scan(JsonObject record, IReadOnlyCollection<string> names)
    {
        // Everything that could carry a value: scalars, plus text that is itself JSON.
        var texts = new List<string>();
        // The record's own key is an id and holds no personal data.
        foreach (var (key, node) in record) if (key != "key") Collect(node, texts, 0);

        var hits = new List<ScanHit>();

        foreach (var text in texts)
        {
            // Ids are blanked first so that their hex runs cannot pass as account numbers or BSNs.
            var t = KnowledgeRecords.WithoutIds(text);
            if (BsnCandidate().Matches(t).Any(m => IsBsn(m.Value)))
                hits.Add(new("bsn"));
            // Spaces are dropped and letters upper-cased before the checksum, so "nl91 abna ..."
            // still counts.
            if (IbanCandidate().Matches(t).Any(m => DocumentTypes.IsValidIban(m.Value.Replace(" ", "").ToUpperInvariant())))
                hits.Add(new("iban"));
            if (Email().IsMatch(t))
                hits.Add(new("email"));
        }

        // Padding with spaces lets a name match only as whole words, so "ann" cannot hit inside
        // "hannah".
        var corpus = " " + string.Join(" ", texts.Select(t => Words(BulkIntakeRules.Key(t)))) + " ";
        foreach (var name in names)
            if (corpus.Contains(" " + name + " ", StringComparison.Ordinal))
                hits.Add(new("name", name));

        // Multiple hits of the same kind, or of the same name, collapse to one.
        return [.. hits.DistinctBy(h => (h.Kind, h.Name))];
    }

    private static void Collect(JsonNode? node, List<string> texts, int depth)
    {
        switch (node)
        {
            // Past depth ten, containers are not scanned, which bounds recursion on deeply nested
            // input.
            case JsonObject o when depth < 10:
                foreach (var (_, child) in o) Collect(child, texts, depth + 1);
                break;
            case JsonArray a when depth < 10:
                foreach (var child in a) Collect(child, texts, depth + 1);
                break;
            case JsonValue v when v.TryGetValue<string>(out var s):
                var trimmed = s.TrimStart();
                if (depth < 10 && (trimmed.StartsWith('[') || trimmed.StartsWith('{')))
                {
                    // Text that parses as JSON is scanned by its parts and not added again as raw
                    // text.
                    try { Collect(JsonNode.Parse(s), texts, depth + 1); return; }
                    catch (JsonException) { /* prose that only looks like JSON */ }
                }
                texts.Add(s);
                break;
        }
    }

    /// <summary>The 11-test: eight digits weighted 9..2, minus the ninth, must be 0 mod 11.</summary>
    public static bool IsBsn(string candidate)
    {
        var d = candidate.Where(char.IsAsciiDigit).Select(c => c - '0').ToArray();
        // An all-zero number passes the 11-test but is refused here.
        if (d.Length != 9 || d.All(x => x == 0)) return false;
        // For 111222333: 9+8+7+12+10+8+9+6 = 69, minus 3 gives 66 = 6 × 11, so it is accepted.
        var sum = d.Take(8).Select((x, i) => x * (9 - i)).Sum() - d[8];
        return sum % 11 == 0;
    }

    // Nine digits, optionally separated by a space or a dot.
    [GeneratedRegex(@"(?<![0-9])(?:[0-9][ .]?){8}[0-9](?![0-9])", RegexOptions.None, 1000)]
    private static partial Regex BsnCandidate();

    /// <summary>
    /// Two letters, two check digits, then 11 to 30 characters with optional single spaces.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9])[A-Za-z]{2}[0-9]{2}(?: ?[A-Za-z0-9]){11,30}(?![A-Za-z0-9])", RegexOptions.None, 1000)]
    private static partial Regex IbanCandidate();

    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}", RegexOptions.None, 1000)]
    private static partial Regex Email();
}
