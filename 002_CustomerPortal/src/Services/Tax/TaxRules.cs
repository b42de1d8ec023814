using System.Text.Json;

namespace CustomerPortal.Services.Tax;

/// <summary>
/// One editable value of a year's rule set: it reads and validates its own slice of
/// <see cref="TaxYearRates"/>, renders itself as an editable text block, and knows its
/// own provenance and admin-group assignment. The editor is generic over rules.
/// </summary>
public abstract class TaxRule
{
    /// <summary>
    /// Key, group and kind are fixed at construction. Only AddedLater can change afterwards, and
    /// only from inside this assembly.
    /// </summary>
    protected TaxRule(string key, string group, TaxRuleKind kind)
        => (Key, Group, Kind) = (key, group, kind);

    /// <summary>
    /// Identifies the rule in stored value documents and errors, so renaming a key detaches it from
    /// values already saved.
    /// </summary>
    public string Key { get; }
    /// <summary>
    /// Expected to be one of the TaxRuleGroups names, because the admin screens group rules by that
    /// list.
    /// </summary>
    public string Group { get; }
    public TaxRuleKind Kind { get; }

    /// <summary>True for a rule added after a year was cut.</summary>
    public bool AddedLater { get; internal set; }

    /// <summary>
    /// Each of these four reads one slice of the given year's rates: the value as JSON, its check
    /// level, source and provisional flag. An override must read the same slice that With replaces.
    /// </summary>
    public abstract string ValueJson(TaxYearRates rates);
    public abstract RateCheck Check(TaxYearRates rates);
    public abstract string Source(TaxYearRates rates);
    public abstract bool Provisional(TaxYearRates rates);

    /// <summary>The year's rates with this rule's value + provenance replaced.</summary>
    public abstract TaxYearRates With(TaxYearRates rates, string json, RateCheck check, string source, bool provisional);

    /// <summary>The typed value from a stored value document.</summary>
    public abstract object? Read(string json);

    /// <summary>Structural validation of a stored value document; null when valid.</summary>
    public abstract TaxRuleError? Validate(string json);

    /// <summary>The editable text block for a value document.</summary>
    public abstract string EditText(string json);

    /// <summary>Parses an edited text block into a value document.</summary>
    public abstract TaxRuleError? TryParse(string text, out string json);

    /// <summary>Normalises a decimal (strips trailing zeros).</summary>
    public static decimal Normalize(decimal d) => d / 1.0000000000000000000000000000m;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. Changing these options changes
    /// the shape of every stored value document.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}

/// <summary>Names the rules are grouped by.</summary>
public static class TaxRuleGroups
{
    /// <summary>
    /// Group names are stored lowercase strings, so changing one orphans any rule or stored setting
    /// that uses the old text.
    /// </summary>
    public const string Box1 = "box1";
    public const string Credits = "credits";
    public const string Home = "home";
    public const string Box3 = "box3";
    public const string Zvw = "zvw";
    public const string Entrepreneur = "entrepreneur";
    public const string Vpb = "vpb";
    public const string Allowances = "allowances";
    public const string Other = "other";

    /// <summary>
    /// Fixed display order for the admin groups, with Other kept last as the catch-all. A new group
    /// constant must also be added here, or it won't be listed.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
        [Box1, Credits, Home, Box3, Zvw, Entrepreneur, Vpb, Allowances, Other];
}

/// <summary>A structural-validation failure: a message plus its format arguments.</summary>
public sealed record TaxRuleError(string Message, params object[] Args)
{
    /// <summary>The failing rule's key.</summary>
    public string? Rule { get; init; }
}
