using System.Globalization;

namespace CustomerPortal.Services.Recognition;

public static class AccountFacts
{
    public const string Prefix = "acct:";
    public const string KindField = "kind";

    public static string Key(string iban, string field) => Prefix + iban + ":" + field;

    public static (string Iban, string Field)? Parse(string key)
    {
        if (!key.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        var parts = key[Prefix.Length..].Split(':');
        // An IBAN or field containing ':' splits into more than two parts and is rejected here.
        return parts.Length == 2 && parts[0].Length > 0 && parts[1].Length > 0 ? (parts[0], parts[1]) : null;
    }

    /// <summary>This engagement year's account details, flattened to document facts (the IBAN prefix).</summary>
    public static List<DocumentFact> Of(IEnumerable<AccountDetail> details)
    {
        var list = new List<DocumentFact>();
        foreach (var d in details)
        {
            // Without an IBAN, income facts fall back to the bare field name, so two such accounts
            // yield duplicate keys.
            string K(string field) => d.Iban is null ? field : Key(d.Iban, field);
            if (d.Iban is not null && d.Kind is not null) list.Add(new(Key(d.Iban, KindField), d.Kind));
            foreach (var (field, value) in new (string, decimal?)[]
                     { ("interest", d.Interest), ("dividend", d.Dividend), ("dividend-tax", d.DividendTax) })
            {
                if (value is decimal amount) list.Add(new(K(field), AmountReader.Format(amount)));
            }
        }
        return list;
    }

    /// <summary>The imported documents' bank balances, flattened to document facts — over the same
    /// namespace as <see cref="Of"/>, so the recognition template carries saldi, kind and income
    /// without knowing the difference.</summary>
    public static List<DocumentFact> FromBlocks(IEnumerable<BlockRead> blocks, int? year)
    {
        var byIban = new List<(string Iban, Dictionary<string, string> Values)>();
        foreach (var block in blocks.Where(b => b.Kind == "accounts"))
        {
            // Spaces are stripped so "NL00 BANK 0123" and "NL00BANK0123" group as one account.
            var iban = block.Values.GetValueOrDefault("iban")?.Replace(" ", "");
            if (iban is null or { Length: 0 }) continue;
            var entry = byIban.FirstOrDefault(m => m.Iban == iban).Values;
            if (entry is null) { entry = new(StringComparer.Ordinal); byIban.Add((iban, entry)); }
            // TryAdd keeps the first block's value for each field, so a later block with the same
            // IBAN only fills gaps.
            foreach (var (key, value) in block.Values) entry.TryAdd(key, value);
        }

        var facts = new List<DocumentFact>();
        foreach (var (iban, values) in byIban)
        {
            if (BankBalances.KindOf(values.GetValueOrDefault("account-kind")) is { } kind)
                facts.Add(new(Key(iban, KindField), kind));
            // Balances need a year for their key; without one only kind and income are emitted.
            if (year is int y)
            {
                if (values.GetValueOrDefault("balance-jan1") is { } jan1)
                {
                    facts.Add(new(BankBalanceFacts.Key(iban, y), jan1));
                    facts.Add(new(BankBalanceFacts.Key(iban, y) + "-label",
                        "Saldo per 1 januari " + y.ToString(CultureInfo.InvariantCulture)));
                }
                // Dec 31 of this year is Jan 1 of the next one — the same statement, written once.
                if (values.GetValueOrDefault("balance-dec31") is { } dec31)
                {
                    // The Dec 31 balance is stored under next year's key: for year 2024 it lands
                    // on the 2025 key, labelled with 2024.
                    facts.Add(new(BankBalanceFacts.Key(iban, y + 1), dec31));
                    facts.Add(new(BankBalanceFacts.Key(iban, y + 1) + "-label",
                        "Saldo per 31 december " + y.ToString(CultureInfo.InvariantCulture)));
                }
            }
            foreach (var field in new[] { "interest", "dividend", "dividend-tax" })
                if (values.GetValueOrDefault(field) is { } v) facts.Add(new(Key(iban, field), v));
        }
        return facts;
    }

    /// <summary>This engagement's facts, with every face a taught fact carries replaced by that taught
    /// fact: a face no taught sample carried stays, rather than vanishing.</summary>
    public static void MergeInto(List<DocumentFact> facts, IEnumerable<DocumentFact> taught)
    {
        var taughtFacts = taught.ToList();
        // The teach page pairs the LABEL as its own fact, and both halves reach the learner as taught —
        // the value and its descriptor. So the matched face includes its label.
        var keys = taughtFacts.Select(f => f.Key).ToHashSet(StringComparer.Ordinal);
        // Only keys carried by a taught fact gain a "-label" twin, so a taught balance also drops
        // the read label beside it. The list is materialised first because keys is changed while
        // iterating.
        foreach (var key in taughtFacts.Where(f => keys.Contains(f.Key)).Select(f => f.Key + "-label").ToList())
            keys.Add(key);
        facts.RemoveAll(f => keys.Contains(f.Key));
        // Taught facts go to the front, so a reader that takes the first match for a key sees the
        // taught value.
        facts.InsertRange(0, taughtFacts);
    }
}
