using System.Collections.Generic;
using System.Linq;

namespace CustomerPortal.Services.Tax;

/// <summary>The complete rule set for one income year, plus what it cost to produce it.</summary>
public sealed record ResolvedTaxRules(
    int Year,
    TaxYearRates Rates,
    IReadOnlyList<TaxRuleState> Values,   // Values.Count is how many rules are live
    bool BuiltIn,                         // no stored override survived → this IS the client fallback
    CustomerPortal.Data.TaxRuleYear? OfficeYear)   // the overrides in force, or null — for "what is this set based on"
{
    /// <summary>No rules resolved yet: no year, no rates, no values.</summary>
    public static readonly ResolvedTaxRules None = new(0, null!, [], true, null);

    /// <summary>How many rules the office has overridden.</summary>
    public int ChangedCount => Values.Count(v => v.Changed);

    /// <summary>How many rules are carried indexation rather than a published fact.</summary>
    public int ProvisionalCount => Values.Count(v => v.Provisional);

    /// <summary>
    /// Requires at least one rule, since All() on an empty list is true; an empty set therefore
    /// reports false rather than claiming every rule is provisional.
    /// </summary>
    public bool AllProvisional => Values.Count > 0 && Values.All(v => v.Provisional);
}
