/*
 * Immutable positional record bundling the compliance regime, person and entity data gaps, and PEP
 * and high-risk-country flags.
 */
namespace CustomerPortal.Services.Wwft;

public record ChecklistContext(
    ComplianceRegime Regime,
    IReadOnlyList<CddGap> PersonGaps,
    IReadOnlyList<string> EntityGaps,
    bool AnyPep,
    bool HighRiskCountry);
