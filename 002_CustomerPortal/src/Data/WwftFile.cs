/*
 * A client's due-diligence record in parts: how the client and its representative were verified,
 * the UBO checks, purpose and source of funds, senior approval, any risk override, the completion
 * with its risk and regime, and the review state. Each time paired with a name records who
 * confirmed, completed or started that step.
 */
namespace CustomerPortal.Data;

/// <summary>A client's due-diligence file (Wwft/AMLR): one per customer, keyed by the customer id.</summary>
public class WwftFile
{
    public Guid CustomerId { get; set; }
    public Customer Customer { get; set; } = null!;

    /// <summary>
    /// ClientVerificationMethod is not nullable, so a new record starts at its enum's 0 member
    /// while ClientVerifiedOn is still null.
    /// </summary>
    public WwftVerificationMethod ClientVerificationMethod { get; set; }
    public DateOnly? ClientVerifiedOn { get; set; }
    public string? ClientVerificationNote { get; set; }

    public string? RepresentativeName { get; set; }
    public Guid? RepresentativePersonId { get; set; }
    public bool RepresentativeVerified { get; set; }
    public bool RepresentativeAuthorityChecked { get; set; }
    /// <summary>The name was taken up from a rule, not typed by someone.</summary>
    public bool RepresentativeAutoFilled { get; set; }
    public DateTimeOffset? RepresentativeConfirmedAt { get; set; }
    public string? RepresentativeConfirmedByName { get; set; }

    public bool UbosConfirmed { get; set; }
    public DateOnly? UboRegisterCheckedOn { get; set; }
    /// <summary>
    /// UboRegisterDiscrepancy is a plain bool, so false covers both no discrepancy and not yet
    /// checked; UboRegisterCheckedOn tells those apart.
    /// </summary>
    public bool UboRegisterDiscrepancy { get; set; }
    public string? UboRegisterDiscrepancyNote { get; set; }
    public DateOnly? UboDiscrepancyReportedOn { get; set; }

    public string? Purpose { get; set; }
    /// <summary>
    /// Purpose and PurposeProposal are separate fields, so a proposed text can sit beside the
    /// current one.
    /// </summary>
    public string? PurposeProposal { get; set; }
    public DateTimeOffset? PurposeConfirmedAt { get; set; }
    public string? PurposeConfirmedByName { get; set; }

    public DateOnly? HighRiskCountryCheckedOn { get; set; }
    public string? DeclaredHighRiskCountries { get; set; }
    public string? SourceOfFunds { get; set; }
    public bool Nominees { get; set; }
    public string? NomineeNote { get; set; }
    public string? Lei { get; set; }
    public string? PrincipalPlaceOfBusiness { get; set; }

    public DateOnly? SeniorApprovalOn { get; set; }
    public string? SeniorApprovalBy { get; set; }

    /// <summary>
    /// RiskOverride is nullable: null means no override, and RiskOverrideReason holds the text that
    /// goes with one.
    /// </summary>
    public WwftRiskLevel? RiskOverride { get; set; }
    public string? RiskOverrideReason { get; set; }
    public string? Notes { get; set; }

    public DateTimeOffset? CompletedAt { get; set; }
    public string? CompletedByName { get; set; }
    public WwftRiskLevel? CompletedRisk { get; set; }
    public string? CompletedRegime { get; set; }
    public DateOnly? NextReviewDate { get; set; }

    /// <summary>
    /// The review fields hold JSON as text, so their shape is set by the code that writes them, not
    /// by the column type.
    /// </summary>
    public string? ReviewBaselineJson { get; set; }
    public DateTimeOffset? ReviewNeededAt { get; set; }
    public string? ReviewNeededJson { get; set; }
    public DateTimeOffset? ReviewStartedAt { get; set; }
    public string? ReviewStartedByName { get; set; }
    public DateTimeOffset? MarkedDueAt { get; set; }
    public DateTimeOffset? MarkedOverdueAt { get; set; }

    /// <summary>What the automatic ID verification applied, so it can be undone.</summary>
    public string? IdAutoJson { get; set; }

    public DateTimeOffset UpdatedAt { get; set; }
    public string? UpdatedByName { get; set; }
}
