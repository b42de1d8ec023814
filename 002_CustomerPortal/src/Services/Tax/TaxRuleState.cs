using CustomerPortal.Data;

namespace CustomerPortal.Services.Tax;

/// <summary>One resolved rule: its provenance, its payload, and whether it is still carried indexation.</summary>
public sealed record TaxRuleState(
    TaxRule Rule,
    string Json,       // the canonical JSON the calculation actually runs on
    RateCheck Check,   // agreement with the client UI's built-in fallback — provenance, not truth
    string Source,     // "<year> ATO", or "<year> ATO (indexed estimate)" for provisional
    bool Provisional,
    string? BuiltInJson = null,
    TaxRuleValue? Office = null)    // the office's stored override — null when not overridden
{
    /// <summary>True when an office override is in force and its payload differs from the built-in one.</summary>
    public bool Changed => Office != null && BuiltInJson != null && Json != BuiltInJson;
}
