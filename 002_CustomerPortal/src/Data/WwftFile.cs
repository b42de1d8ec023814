namespace CustomerPortal.Data;

public class WwftFile
{
    public string? CompletedRegime { get; set; }
    public string? Lei { get; set; }
    public string? NomineeNote { get; set; }
    public bool Nominees { get; set; }
    public string? PrincipalPlaceOfBusiness { get; set; }
    public string? SeniorApprovalBy { get; set; }
    public DateOnly? SeniorApprovalOn { get; set; }
    public DateOnly? UboDiscrepancyReportedOn { get; set; }
    public string? SourceOfFunds { get; set; }
    public string? ReviewBaselineJson { get; set; }
    public DateTimeOffset? ReviewNeededAt { get; set; }
    public string? ReviewNeededJson { get; set; }
    public DateTimeOffset? ReviewStartedAt { get; set; }
    public string? ReviewStartedByName { get; set; }
    public string? DeclaredHighRiskCountries { get; set; }
    public string? ClientVerificationNote { get; set; }
    public string? CompletedByName { get; set; }
    public Customer? Customer { get; set; }
    public Guid CustomerId { get; set; }
    public DateOnly? NextReviewDate { get; set; }
    public string? Notes { get; set; }
    public string? Purpose { get; set; }
    public string? PurposeConfirmedByName { get; set; }
    public string? PurposeProposal { get; set; }
    public string? RepresentativeConfirmedByName { get; set; }
    public string? RepresentativeName { get; set; }
    public string? RiskOverrideReason { get; set; }
    public string? UboRegisterDiscrepancyNote { get; set; }
    public string? UpdatedByName { get; set; }
}
