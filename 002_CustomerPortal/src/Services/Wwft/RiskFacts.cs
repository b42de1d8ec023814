using CustomerPortal.Data;

namespace CustomerPortal.Services.Wwft;

/// <summary>
/// The facts behind the risk suggestion.
/// </summary>
public record RiskFacts(
    LegalForm LegalForm,
    string CompanyCountry,
    bool HasParent,
    bool OnlyPseudoUbos,
    bool AnyPep,
    bool AnyOpenOrConfirmedSanctionsHit,
    IReadOnlyCollection<string> HighRiskCountriesInvolved,
    // Nominee shareholders or directors. They hide who decides and who owns. Under AMLR they make the risk high;
    // under the Wwft they are a standard reason.
    bool Nominees = false,
    ComplianceRegime Regime = ComplianceRegime.Wwft,
    // Structure reasons found in the chain: a STAK, a trust or fund, a foreign company, more than two layers.
    IReadOnlyCollection<string> StructureReasons = null!);
