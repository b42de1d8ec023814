namespace CustomerPortal.Services.Tax;

/// <summary>
/// Box 3-verdeling tussen aangever en partner: eigen en gezamenlijk bezit, de gekozen verdeling,
/// en grondslag en belasting per persoon.
/// </summary>
public sealed record Box3Couple(
    decimal ClientOwn,
    decimal PartnerOwn,
    decimal Joint,
    decimal ClientJointShare,
    Box3Result Result,
    decimal ClientPercent,
    bool Chosen,
    decimal ClientGrondslag,
    decimal PartnerGrondslag,
    decimal ClientTax,
    decimal PartnerTax)
{
    /// <summary>Gezamenlijk deel van de partner, als rest van het gezinsdeel.</summary>
    public decimal PartnerJointShare => Joint - ClientJointShare;

    /// <summary>Totaal box 3-bank van de aangever.</summary>
    public decimal ClientBank => ClientOwn + ClientJointShare;

    /// <summary>Totaal box 3-bank van de partner.</summary>
    public decimal PartnerBank => PartnerOwn + PartnerJointShare;

    /// <summary>Box 3-vermogen van de minderjarige kinderen.</summary>
    public decimal Children { get; init; }
}
