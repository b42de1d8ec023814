using CustomerPortal.Data;

namespace CustomerPortal.Services.LawWatch;

/// <summary>
/// A tax topic's rules are a list of alternatives. A client is relevant when ANY one of
/// them holds; an alternative holds when ALL of its parts hold. So
/// `box1-wage: private, wage` means: a private client, OR a wage earner. And
/// `entrepreneur: entrepreneur + box3>50000` needs both.
/// <para>
/// Operators:
/// <code>
/// all            every client (use only for genuinely everyone: judicial, case law)
/// private        an individual, not a company (BV/NV) — the usual base for person taxes
/// entrepreneur   private, with an EK registration, or auto-detected as self-employed
/// company        a BV/NV
/// employer       files loonheffing
/// landlord       has registered rental property
/// zzp            self-employed in practice
/// vat            holds a BTW number
/// home           owns a home
/// wage           earns wage ("annual-statement" documents)
/// box3>N         estimated box-3 assets above N euro
/// legalform:X    exactly that legal form (e.g. sole-trader)
/// </code>
/// </para>
/// </summary>
public static class ClientRules
{
    public const string DefaultRules =
        "box1-wage: private, wage\n" +
        "own-home: home\n" +
        "box3: box3>50000\n" +
        "entrepreneur: entrepreneur\n" +
        "vat: vat\n" +
        "payroll: employer\n" +
        "corporate-tax: company\n" +
        "rental: landlord\n" +
        "gift-inheritance: private + box3>100000\n" +
        "woz: home, landlord\n" +
        "allowances: private\n" +
        "healthcare-costs: private";

    /// <summary>
    /// Prefix operators end in their separator so IsCondition can reject a bare "box3&gt;" or
    /// "legalform:" while still finding the family by prefix.
    /// </summary>
    public static readonly IReadOnlyList<string> Conditions =
    [
        "all", "private", "entrepreneur", "company", "employer", "landlord", "zzp", "vat", "home", "wage", "box3>", "legalform:"
    ];

    /// <summary>"key: a, b + c" per line. Later lines win.</summary>
    public static Dictionary<string, List<Alternative>> Parse(string text, List<string>? problems = null)
    {
        var map = new Dictionary<string, List<Alternative>>(StringComparer.Ordinal);

        foreach (var (key, conditions, raw) in LawTopics.Lines(text, problems))
        {
            var alternatives = new List<Alternative>();
            foreach (var r in conditions)
            {
                // Empty pieces from "a + + b" or a trailing plus are dropped; parts are
                // lowercased, so "Private + BOX3>10" is accepted.
                var parts = r.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => p.ToLowerInvariant()).ToList();
                // One unknown part discards only that alternative; the other alternatives of the
                // same line are still kept.
                if (parts.Count == 0 || parts.Any(p => !IsCondition(p)))
                {
                    problems?.Add(raw);
                    continue;
                }
                alternatives.Add(new(parts));
            }
            // An existing key is replaced, not merged, so the last line for a topic wins. A line
            // whose alternatives all fail still stores an empty list, so that topic then matches
            // nobody.
            map[key] = alternatives;
        }

        return map;
    }

    public static bool IsCondition(string part)
    {
        // The threshold must parse invariantly and be non-negative; "box3>50,000" is rejected,
        // while "box3>50000.5" is accepted.
        if (part.StartsWith("box3>", StringComparison.Ordinal))
            return decimal.TryParse(part[5..], System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var n) && n >= 0;
        if (part.StartsWith("legalform:", StringComparison.Ordinal))
            return Enum.TryParse<LegalForm>(part[10..], true, out _);
        return Conditions.Contains(part) && !part.EndsWith('>') && !part.EndsWith(':');
    }

    /// <summary>Why this client qualifies for one condition; null if they don't.</summary>
    public static MatchReason? Check(string part, ClientFacts c)
    {
        switch (part)
        {
            case "all": return new("client");
            case "private": return c.IsPrivate ? new("private client") : null;
            case "entrepreneur": return c.IsEntrepreneur ? new("entrepreneur") : null;
            case "company": return c.IsCompany ? new("company (BV/NV)") : null;
            case "employer": return c.IsEmployer ? new("employer") : null;
            case "landlord": return c.IsLandlord ? new("landlord") : null;
            case "zzp": return c.IsZzp ? new("self-employed (zzp)") : null;
            case "vat": return c.HasVatNumber ? new("VAT number") : null;
            case "home": return c.HasHome ? new("own home") : null;
            case "wage": return c.HasWage ? new("wage income") : null;
        }
        // An unknown or malformed part ends up returning null, so the alternative containing it
        // never holds.
        if (part.StartsWith("box3>", StringComparison.Ordinal)
            && decimal.TryParse(part[5..], System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var limit))
            return c.Box3Estimate is { } box3 && box3 > limit ? new("box 3 > € {0}", limit) : null;
        if (part.StartsWith("legalform:", StringComparison.Ordinal)
            && Enum.TryParse<LegalForm>(part[10..], true, out var form))
            return c.LegalForm == form ? new("legal form") : null;

        return null;
    }

    /// <summary>
    /// Every client matching any of the topics, with the reasons, ordered by name.
    /// </summary>
    public static List<ClientMatch> Match(
        IEnumerable<string> topics,
        IEnumerable<ClientFacts> clients,
        IReadOnlyDictionary<string, List<Alternative>> rules)
    {
        // Topics that have no rules contribute nothing; when none of the requested topics has
        // rules, the result is empty without looking at any client.
        var list = topics.SelectMany(t => rules.TryGetValue(t, out var r) ? r : []).ToList();
        var matches = new List<ClientMatch>();
        if (list.Count == 0) return matches;

        foreach (var client in clients)
        {
            var reasons = new List<MatchReason>();
            foreach (var alt in list)
            {
                // An alternative holds when every part does; its reasons are the parts'
                var parts = alt.Parts.Select(p => Check(p, client)).ToList();
                // Reasons are added only when the whole alternative holds, so a partly matching
                // alternative leaves no trace.
                if (parts.All(r => r != null))
                    reasons.AddRange(parts!);
            }
            if (reasons.Count > 0)
                matches.Add(new(client, reasons.Distinct().ToList()));
        }

        // Sorting by name uses the current culture, so the order can differ between server
        // cultures.
        return matches.OrderBy(m => m.Client.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// One alternative of a topic's rules: its conditions, all of which must hold.
    /// </summary>
    public sealed record Alternative(IReadOnlyList<string> Parts);
}
