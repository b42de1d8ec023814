using System.ComponentModel.DataAnnotations;

namespace CustomerPortal.Data;

/// <summary>
/// The client risk level decided at the cliëntacceptatie (Art. 8 lid 2 sub a Wwft: "periodieke
/// actualisatie van cliëntonderzoek op grond van een risicogevoelige aanpak", PvA hoofdstuk 8).
/// Decided once, at onboarding, by an advisor from Management; the KYC renewal term follows it
/// (10.2 Fase 17.11). Yearly, "drie jaar" and "zonder routinematige herhaling" are documented
/// decisions, not regulation minimums (ADR-025 / Formalities 17.11.4).
/// </summary>
public enum WwftRiskLevel
{
    /// <summary>
    /// Numbering starts at 1, so zero is no level. A risk level left unset matches none of the
    /// three.
    /// </summary>
    [Display(Name = "Low")]      Low = 1,

    [Display(Name = "Standard")] Standard = 2,

    [Display(Name = "High")]     High = 3,
}
